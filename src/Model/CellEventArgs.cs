/*
 * Event data that carries one Cell, set at construction and read-only afterwards.
 */
using System;

namespace Talrotro.OfficeTools.Audit.Model
{
    public class CellEventArgs : EventArgs
    {
        public CellEventArgs(Cell cell)
        {
            Cell = cell;
        }

        public Cell Cell { get; private set; }
    }
}
