/*
 * Members an audit view model must offer: formula collections for the intermediate, pre-trace and
 * post-trace lists, the start and current cell, access to Excel and a sync context, busy flags,
 * the audit mode, and navigation to an address or a formula token.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Talrotro.OfficeTools.Infrastructure.Common.Contracts;
using Talrotro.OfficeTools.Infrastructure.Office.Contracts;
using Talrotro.Util;
using Talrotro.OfficeTools.Audit.Model;

namespace Talrotro.OfficeTools.Audit.ViewModels
{
    public interface IAuditViewModel
    {
        ObservableCollection<Formula> Formulas { get; }

        ObservableCollection<Formula> IntermediateCells { get; }
        ObservableCollection<Formula> PreTraceCells { get; }
        ObservableCollection<Formula> PostTraceCells { get; }
        Formula StartCell { get; }
        Formula CurrentCell { get; }

        bool HasStartCell { get; }
        bool HasCurrentCell { get; }
        bool ShowStartCell { get; }
        IExcelComponent ExcelComponent { get; }
        ISyncContext SyncContext { get; }
        /// <summary>
        /// IsBusy and FocusedView are the only members a caller can set.
        /// </summary>
        bool IsBusy { get; set; }
        bool IsInProcess { get; }

        FrameworkElement FocusedView { get; set; }
        void NavigateToCell(ExcelAddress cellAddress);
        bool ApplyNameToWorkbook { get; }
        AuditMode AuditMode { get; }
        void SelectFormulaToken(FormulaToken token);
    }
}
