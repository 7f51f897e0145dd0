using System;
using QuikGraph.Algorithms;

namespace GraphSharp.Algorithms
{
    /// <summary>
    /// An algorithm
    /// </summary>
    public interface IAlgorithm
    {
        /// <summary>
        /// Gets the sync root object to use to synchronize state with on.
        /// </summary>
        /// <value>Sync root object.</value>
        object SyncRoot { get; }

        /// <summary>
        /// Gets the state of the computation
        /// </summary>
        /// <value>Computation state value.</value>
        ComputationState State { get; }

        /// <summary>
        /// Initiates computation of the algorithm.
        /// </summary>
        void Compute();

        /// <summary>
        /// Aborts computation.
        /// </summary>
        void Abort();

        /// <summary>
        /// State has changed
        /// </summary>
        event EventHandler StateChanged;

        /// <summary>
        /// Started event
        /// </summary>
        event EventHandler Started;

        /// <summary>
        /// Finished event
        /// </summary>
        event EventHandler Finished;

        /// <summary>
        /// Aborted event
        /// </summary>
        event EventHandler Aborted;
    }
}
