// Stand-in for Excel: the component contract the panel calls, a workbook that the host builds and
// hands in as its cookie, and a component that answers from that workbook as Excel would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Talrotro.OfficeTools.Infrastructure.Services.Contracts;
using Talrotro.Util;
using Talrotro.Util.ServiceAdapters;

namespace Talrotro.OfficeTools.Infrastructure.Office.Contracts
{
    public interface IExcelComponent : IDisposable
    {
        ExcelAddress ExcelAddress { get; }
        ExcelAddress ActiveAddress { get; }
        IntPtr OfficeHandle { get; }
        int OfficeVersion { get; }
        bool EventsSuspended { get; set; }
        string GetCellValue(ExcelAddress address);
        string GetCellFormula(ExcelAddress address);
        IEnumerable<ExcelAddress> GetCellPrecedents(ExcelAddress address);
        IEnumerable<ExcelAddress> GetCellDependentsEx(ExcelAddress address);
        int GetCellDependentsCount(ExcelAddress address);
        ExcelAddress GetAddress(string text);
        string GetCellName(ExcelAddress address);
        string GetCellComment2(ExcelAddress address);
        object SetCellName(ExcelAddress address, string name, bool applyToWorkbook);
        void SetCellComment(ExcelAddress address, string comment);
        void SetActiveCell(ExcelAddress address);
        object RunMacro(string macro);
        string TestForWorkbookRangeAndOpen(string text);
        void DesubscribeExcelWorkbookEvents();
    }
}

namespace Talrotro.OfficeTools.Infrastructure.Office.Types
{
    using Talrotro.OfficeTools.Infrastructure.Office.Contracts;

    /// <summary>
    /// One open workbook: each cell's formula text (or constant) and value text, its defined
    /// names and comments, and the active cell. Addresses are kept with book and sheet.
    /// </summary>
    public class Workbook
    {
        public Workbook(string name, string sheet)
        {
            Name = name;
            Sheet = sheet;
        }

        public string Name { get; private set; }

        /// <summary>
        /// The sheet that a reference naming none is read on until a cell is active.
        /// </summary>
        public string Sheet { get; private set; }

        public IDictionary<ExcelAddress, string> Formulas { get; } = new Dictionary<ExcelAddress, string>();
        public IDictionary<ExcelAddress, string> Values { get; } = new Dictionary<ExcelAddress, string>();
        public IDictionary<ExcelAddress, string> Comments { get; } = new Dictionary<ExcelAddress, string>();
        public IDictionary<string, ExcelAddress> Names { get; } = new Dictionary<string, ExcelAddress>(StringComparer.OrdinalIgnoreCase);
        public ExcelAddress ActiveCell { get; set; }

        /// <summary>
        /// The reference with this workbook and, where it names no sheet, the active sheet.
        /// </summary>
        public ExcelAddress Address(ExcelAddress reference)
        {
            return Fill(reference, Name, ActiveCell != null ? ActiveCell.Sheet : Sheet);
        }

        public ExcelAddress Address(string reference)
        {
            return Address(new ExcelAddress(reference, false));
        }

        /// <summary>
        /// A constant is its own value.
        /// </summary>
        public void SetCell(string reference, string formula, string value = null)
        {
            var address = Address(reference);
            Formulas[address] = formula;
            Values[address] = value ?? formula;
        }

        internal static ExcelAddress Fill(ExcelAddress reference, string book, string sheet)
        {
            return new ExcelAddress(
                string.IsNullOrEmpty(reference.Book) ? book : reference.Book,
                string.IsNullOrEmpty(reference.Sheet) ? sheet : reference.Sheet,
                reference.Column, reference.Row, reference.Column2, reference.Row2);
        }
    }

    public class SmartClientExcelComponent : IExcelComponent
    {
        /// <summary>
        /// A text in quotes, a quoted sheet with its reference, or a run of the characters that
        /// references and names are made of.
        /// </summary>
        private static readonly Regex Token = new Regex(@"""[^""]*""|'(?:[^']|'')*'![\w$.:]+|[\w$.:!\\\[\]]+");

        private readonly Workbook _workbook;
        private readonly IEventService _eventService;
        private bool _cellActivateEventsOff;
        private bool _workbookEventsUnsubscribed;

        public SmartClientExcelComponent(SmartClientHostAdapter host, IEventService eventService)
        {
            _workbook = (Workbook)host.Cookie;
            _eventService = eventService;
            _eventService.Subscribe("CellActivateEventOff", "ExcelComponent", parameter => _cellActivateEventsOff = true);
            _eventService.Subscribe("CellActivateEventOn", "ExcelComponent", parameter => _cellActivateEventsOff = false);

            // The panel is showing: cell activation events are on again, and the active cell is
            // announced so that the panel traces it in the mode it now shows.
            _eventService.Subscribe("Show", "ExcelComponent", parameter =>
            {
                _cellActivateEventsOff = false;
                SetActiveCell(null);
            });
        }

        public ExcelAddress ExcelAddress
        {
            get { return _workbook.ActiveCell; }
        }

        public ExcelAddress ActiveAddress
        {
            get { return _workbook.ActiveCell; }
        }

        public IntPtr OfficeHandle
        {
            get { return IntPtr.Zero; }
        }

        public int OfficeVersion
        {
            get { return 16; }
        }

        public bool EventsSuspended { get; set; }

        public string GetCellValue(ExcelAddress address)
        {
            return _workbook.Values.TryGetValue(_workbook.Address(address), out var value) ? value : string.Empty;
        }

        public string GetCellFormula(ExcelAddress address)
        {
            return _workbook.Formulas.TryGetValue(_workbook.Address(address), out var formula) ? formula : string.Empty;
        }

        /// <summary>
        /// Each reference and each defined name in the formula, with the cell's book and sheet
        /// where the reference names none.
        /// </summary>
        public IEnumerable<ExcelAddress> GetCellPrecedents(ExcelAddress address)
        {
            var cell = _workbook.Address(address);
            return References(cell).Select(m => Resolve(m.Value, cell)).Where(a => a != null).ToList();
        }

        /// <summary>
        /// Every cell whose precedents hold the address, as themselves or inside a range.
        /// </summary>
        public IEnumerable<ExcelAddress> GetCellDependentsEx(ExcelAddress address)
        {
            var target = _workbook.Address(address);
            return _workbook.Formulas.Keys.Where(cell => GetCellPrecedents(cell).Any(p => Holds(p, target))).ToList();
        }

        public int GetCellDependentsCount(ExcelAddress address)
        {
            return GetCellDependentsEx(address).Count();
        }

        /// <summary>
        /// The address a reference or a defined name stands for; null for any other text.
        /// </summary>
        public ExcelAddress GetAddress(string text)
        {
            return Resolve((text ?? string.Empty).Trim(), null);
        }

        public string GetCellName(ExcelAddress address)
        {
            var cell = _workbook.Address(address);
            return _workbook.Names.Where(n => n.Value == cell).Select(n => n.Key).FirstOrDefault();
        }

        public string GetCellComment2(ExcelAddress address)
        {
            return _workbook.Comments.TryGetValue(_workbook.Address(address), out var comment) ? comment : null;
        }

        /// <summary>
        /// A name Excel refuses answers a negative number. Applied to the workbook, the references
        /// to the cell in its formulas become the name.
        /// </summary>
        public object SetCellName(ExcelAddress address, string name, bool applyToWorkbook)
        {
            if (string.IsNullOrEmpty(name) || name.Contains(" ") || char.IsDigit(name[0]) || ExcelAddress.EXCEL_ADDRESS_REGEX.IsMatch(name))
            {
                return -1;
            }

            var cell = _workbook.Address(address);
            foreach (var oldName in _workbook.Names.Where(n => n.Value == cell).Select(n => n.Key).ToList())
            {
                _workbook.Names.Remove(oldName);
            }
            _workbook.Names[name] = cell;

            if (!applyToWorkbook)
            {
                return string.Empty;
            }

            var replaced = 0;
            foreach (var owner in _workbook.Formulas.Keys.ToList())
            {
                _workbook.Formulas[owner] = Token.Replace(_workbook.Formulas[owner], m =>
                {
                    if (m.Value == name || Resolve(m.Value, owner) != cell)
                    {
                        return m.Value;
                    }
                    replaced++;
                    return name;
                });
            }
            return replaced > 0 ? string.Empty : "cannot find any references to replace";
        }

        public void SetCellComment(ExcelAddress address, string comment)
        {
            if (string.IsNullOrEmpty(comment))
            {
                _workbook.Comments.Remove(_workbook.Address(address));
            }
            else
            {
                _workbook.Comments[_workbook.Address(address)] = comment;
            }
        }

        /// <summary>
        /// Null keeps the active cell. Then, as Excel's selection event does, tells the panel the
        /// address changed, unless the panel has turned those events off.
        /// </summary>
        public void SetActiveCell(ExcelAddress address)
        {
            if (address != null)
            {
                _workbook.ActiveCell = _workbook.Address(address);
            }

            if (!EventsSuspended && !_cellActivateEventsOff && !_workbookEventsUnsubscribed)
            {
                _eventService.PublishEvent("PropertyChanged", "ExcelComponent", "ExcelAddress");
            }
        }

        /// <summary>
        /// The workbook has no macros.
        /// </summary>
        public object RunMacro(string macro)
        {
            return false;
        }

        /// <summary>
        /// There is only one workbook, so nothing is opened.
        /// </summary>
        public string TestForWorkbookRangeAndOpen(string text)
        {
            return text;
        }

        public void DesubscribeExcelWorkbookEvents()
        {
            _workbookEventsUnsubscribed = true;
        }

        public void Dispose()
        {
            DesubscribeExcelWorkbookEvents();
        }

        private IEnumerable<Match> References(ExcelAddress cell)
        {
            return Token.Matches(GetCellFormula(cell)).Cast<Match>().Where(m => !m.Value.StartsWith("\""));
        }

        /// <summary>
        /// A reference, with book and sheet from the owner where it names none, or a defined name.
        /// </summary>
        private ExcelAddress Resolve(string text, ExcelAddress owner)
        {
            if (ExcelAddress.EXCEL_ADDRESS_REGEX.IsMatch(text))
            {
                var reference = new ExcelAddress(text, false);
                return owner == null ? reference : Workbook.Fill(reference, owner.Book, owner.Sheet);
            }
            return _workbook.Names.TryGetValue(text, out var named) ? named : null;
        }

        private static bool Holds(ExcelAddress range, ExcelAddress cell)
        {
            var end = string.IsNullOrEmpty(range.Column2) ? range : new ExcelAddress(range.Book, range.Sheet, range.Column2, range.Row2, null, null);
            return string.Equals(range.Book, cell.Book, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(range.Sheet, cell.Sheet, StringComparison.OrdinalIgnoreCase) &&
                range.ColumnNum <= cell.ColumnNum && cell.ColumnNum <= end.ColumnNum &&
                range.RowNum <= cell.RowNum && cell.RowNum <= end.RowNum;
        }
    }
}
