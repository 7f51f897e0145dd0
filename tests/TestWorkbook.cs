using System.Threading;
using Talrotro.OfficeTools.Infrastructure.Office.Contracts;
using Talrotro.OfficeTools.Infrastructure.Office.Types;
using Talrotro.OfficeTools.Infrastructure.Services;
using Talrotro.Util.ServiceAdapters;

namespace Talrotro.OfficeTools.Audit.Tests
{
    /// <summary>
    /// The workbook the tests trace, handed to Excel's stand-in as the panel hands it on.
    /// </summary>
    internal static class TestWorkbook
    {
        /// <summary>
        /// A1 = 2, A2 = 3, B1 = A1*2, C1 = B1+1, D1 = SUM(A1:A2); C1 is active.
        /// </summary>
        public static Workbook Create()
        {
            var workbook = new Workbook("Book1", "Sheet1");
            workbook.SetCell("A1", "2");
            workbook.SetCell("A2", "3");
            workbook.SetCell("B1", "=A1*2", "4");
            workbook.SetCell("C1", "=B1+1", "5");
            workbook.SetCell("D1", "=SUM(A1:A2)", "5");
            workbook.ActiveCell = workbook.Address("C1");
            return workbook;
        }

        public static IExcelComponent Excel(Workbook workbook)
        {
            var host = new SmartClientHostAdapter(workbook, SynchronizationContext.Current, null, null);
            return new SmartClientExcelComponent(host, new EventService());
        }
    }
}
