// Stand-in for the host program that shows the panel beside Excel: its sink contracts and the
// adapter the panel talks to it through. The adapter keeps the cookie (the workbook that Excel's
// stand-in works on); what the panel sends the host goes to the trace.
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows;

namespace Talrotro.Util.ServiceAdapters
{
    public interface IUserInterfaceHostEventSink
    {
        void OnActivateRequested(object requestCorrelator, IDictionary<string, string> args);
        void OnDeactivateRequested(IDictionary<string, string> args);
        void OnDisplayHelp(IDictionary<string, string> args);
        void OnFinalize(IDictionary<string, string> args);
        void OnInitialize(IDictionary<string, string> args);
    }

    public interface IMessageServiceEventSink
    {
        void OnOnewayMessageReceived(IDictionary<string, string> onewayMessage);
        void OnRequestMessageReceived(object requestCorrelator, IDictionary<string, string> requestMessage);
        bool OnApplicationCloseRequested(object requestCorrelator, IDictionary<string, string> args);
        void OnRemoteCloseRequested(object requestCorrelator, IDictionary<string, string> args);
    }

    public class SmartClientHostAdapter
    {
        public SmartClientHostAdapter(object cookie, SynchronizationContext context, IUserInterfaceHostEventSink hostSink, IMessageServiceEventSink messageSink)
        {
            Cookie = cookie;
        }

        internal object Cookie { get; private set; }

        public string OfficeApplicationMoniker
        {
            get { return "Excel"; }
        }

        public void SetOfficeFocus()
        {
            Trace.WriteLine("SetOfficeFocus", "Host");
        }

        public void Deactivate(bool returnFocus)
        {
            Trace.WriteLine("Deactivate " + returnFocus, "Host");
        }

        public void SendResponseMessage(object correlator, IDictionary<string, string> message)
        {
            foreach (var entry in message)
            {
                Trace.WriteLine($"Response {correlator}: {entry.Key}={entry.Value}", "Host");
            }
        }
    }
}

namespace Talrotro.OfficeTools.Infrastructure.UI.Contracts
{
    /// <summary>
    /// Called by the host.
    /// </summary>
    public interface IFocusable
    {
        FrameworkElement FocusedElement { get; }
        bool IsFocused { get; }
        void ApplyKeyboardFocus();
    }

    /// <summary>
    /// Called by the host.
    /// </summary>
    public interface IInProcView
    {
        void Shown();
        void Hidden();
        bool IsInprocVisible { get; set; }
    }
}
