// Stand-in for the vendor's event service: handlers subscribed to an event name and source.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Talrotro.OfficeTools.Infrastructure.Services.Contracts
{
    public interface IEventService
    {
        void Subscribe(string eventName, string source, Action<object> handler);
        void PublishEvent(string eventName, string source, object parameter);
    }
}

namespace Talrotro.OfficeTools.Infrastructure.Services
{
    using Talrotro.OfficeTools.Infrastructure.Services.Contracts;

    public class EventService : IEventService
    {
        private readonly List<Tuple<string, string, Action<object>>> _handlers = new List<Tuple<string, string, Action<object>>>();

        public void Subscribe(string eventName, string source, Action<object> handler)
        {
            lock (_handlers)
            {
                _handlers.Add(Tuple.Create(eventName, source, handler));
            }
        }

        /// <summary>
        /// Calls, in the order they subscribed, the handlers of that name and source.
        /// </summary>
        public void PublishEvent(string eventName, string source, object parameter)
        {
            List<Action<object>> handlers;
            lock (_handlers)
            {
                handlers = _handlers.Where(h => h.Item1 == eventName && h.Item2 == source).Select(h => h.Item3).ToList();
            }
            foreach (var handler in handlers)
            {
                handler(parameter);
            }
        }
    }
}
