/*
 * Builds a small workbook in memory, turns it into the audit panel and makes the host's calls on
 * it. All of this runs in the Startup handler, so it happens on the dispatcher thread once Run
 * starts.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Talrotro.OfficeTools.Audit.Views;
using Talrotro.OfficeTools.Infrastructure.Office.Types;
using Talrotro.OfficeTools.Infrastructure.UI.Contracts;
using Talrotro.Util.ServiceAdapters;

namespace Example
{
    /// <summary>
    /// Does the host's part: hands the panel a workbook, initializes, activates and shows it.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// WPF needs a single-threaded apartment thread for its UI objects.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            var application = new Application();
            application.Startup += (s, e) =>
            {
                // Each formula is given with the value text it would show. B1 is 120 * 0.2 = 24
                // through the name Rate. B2 is 120 + 24 = 144. C1 sums A1:B2 to 120 + 0.2 + 24 +
                // 144 = 288.2.
                var workbook = new Workbook("Book1", "Sheet1");
                workbook.SetCell("A1", "120");
                workbook.SetCell("A2", "0.2");
                workbook.SetCell("B1", "=A1*Rate", "24");
                workbook.SetCell("B2", "=A1+B1", "144");
                workbook.SetCell("C1", "=SUM(A1:B2)", "288.2");
                workbook.Names["Rate"] = workbook.Address("A2");
                workbook.Comments[workbook.Address("A1")] = "Net price";
                // This is set last because Address takes its sheet from the active cell once one
                // is set, so the cells above are placed on the workbook's own sheet.
                workbook.ActiveCell = workbook.Address("C1");

                var panel = AuditViewSC.CreateRootElement(workbook);
                var host = (IUserInterfaceHostEventSink)panel;
                host.OnInitialize(new Dictionary<string, string>());
                host.OnActivateRequested(null, new Dictionary<string, string>());
                ((IInProcView)panel).Shown();

                // With WPF's default shutdown mode, Run returns when this last window closes.
                new Window { Title = "Audit panel", Width = 420, Height = 560, Content = panel }.Show();
            };
            application.Run();
        }
    }
}
