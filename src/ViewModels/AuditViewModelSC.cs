/*
 * Keeps the formula-tracing state for an Excel workbook. It holds a chain of Formula objects in
 * Formulas, where each later formula was opened from a token of the one before, plus cell view
 * models for precedents, a dependents tree or a cell graph, chosen by AuditMode. A trace starts in
 * SelectAddress, called at construction with the active address and again whenever the
 * ExcelComponent publishes an ExcelAddress property change; SelectFormulaToken extends or
 * rebranches the chain from a clicked token. Both paths go through SelectFormula, which reads and
 * tokenizes the cell formula and then appends a Formula on the dispatcher, after which the
 * CollectionChanged handler relinks parent tokens to their children and UpdateIntermediateCells
 * rebuilds the derived collections. History lists are kept per audit mode and swapped by the
 * AuditMode setter, and three commands cycle graph layouts, force a graph redraw and clear
 * history.
 */
using Talrotro.OfficeTools.Audit.Graph;
using Talrotro.OfficeTools.Audit.Model;
using Talrotro.OfficeTools.Audit.Util;
using Talrotro.OfficeTools.Infrastructure.Common;
using Talrotro.OfficeTools.Infrastructure.Common.Contracts;
using Talrotro.OfficeTools.Infrastructure.Common.Extensions;
using Talrotro.OfficeTools.Infrastructure.Common.Types;
using Talrotro.OfficeTools.Infrastructure.Hosts.Contracts;
using Talrotro.OfficeTools.Infrastructure.Office.Contracts;
using Talrotro.OfficeTools.Infrastructure.Office.Types;
using Talrotro.OfficeTools.Infrastructure.Preferences;
using Talrotro.OfficeTools.Infrastructure.Services;
using Talrotro.OfficeTools.Infrastructure.Services.Contracts;
using Talrotro.Util;
using Talrotro.Util.ServiceAdapters;
using QuikGraph;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Talrotro.OfficeTools.Audit.ViewModels
{
    
    /// <summary>
    /// Exposes the trace chain, the mode-dependent views and the navigation key map to the UI, and
    /// raises property changes for derived values such as StartCell and CurrentCell whenever the
    /// chain changes.
    /// </summary>
    public class AuditViewModelSC : NotifyPropertyChangedBase, IAuditViewModel
    {
        /// <summary>
        /// Used to subscribe to ExcelComponent notifications and to publish the event-suppression
        /// messages sent before each formula is added.
        /// </summary>
        private IEventService _eventService;
        private readonly IExcelComponent _excelComponent;
        private readonly bool _isSmartClient;
        private readonly SmartClientHostAdapter _scHost;

        
        
        /// <summary>
        /// Nine-colour palette used to colour each formula appended after the first; the index
        /// wraps, so the tenth appended formula reuses the first colour.
        /// </summary>
        public readonly IList<Brush> Brushes = new List<Brush>() { System.Windows.Media.Brushes.Blue, System.Windows.Media.Brushes.DarkOrange, System.Windows.Media.Brushes.Green,
                                                                     System.Windows.Media.Brushes.Maroon, System.Windows.Media.Brushes.Magenta, System.Windows.Media.Brushes.Navy,
                                                                     System.Windows.Media.Brushes.Red, System.Windows.Media.Brushes.DarkGreen, System.Windows.Media.Brushes.Purple};

        /// <summary>
        /// A non-null scHost marks the instance as out of process: IsInProcess becomes false and
        /// _isSmartClient true, which later forces RunningOutOfProcess to true in InitializeModel.
        /// </summary>
        public AuditViewModelSC(ISyncContext ctx, IEventService eventSvc, string officeApplicationMoniker, AuditMode auditMode,
                                SmartClientHostAdapter scHost = null)
        {
            var smartClient = scHost != null;
            IsInProcess = !smartClient;
            _isSmartClient = smartClient;
            _scHost = scHost;
            // AuditMode must be set here, before InitializeModel, so its setter points History at
            // the matching per-mode collection; the field initializers for those collections have
            // already run by this point.
            AuditMode = auditMode;
            _selectedAuditMode = auditMode;

            // The sync context has to be in place before InitializeModel, because SelectFormula
            // returns at once while SyncContext is null and the active address would not be
            // traced.
            if (ctx != null)
            {
                SyncContext = ctx;
                SyncContext.Run(false);
            }

            _eventService = eventSvc;

            // The Excel component is built from scHost here even when scHost is null, so every
            // call in this class goes through the smart-client component in this constructor.
            _excelComponent = new SmartClientExcelComponent(scHost, _eventService);
            // Only an ExcelAddress property change restarts the trace; SelectAddress clears the
            // chain and traces the new address from scratch.
            _eventService.Subscribe("PropertyChanged", "ExcelComponent", (parameter) => {
                if ((String)parameter != "ExcelAddress")
                    return;
                
                SelectAddress(_excelComponent.ExcelAddress);
            });

            // On a click in Excel, keyboard focus is first cleared in the WPF panel and then the
            // Win32 focus is moved to the Office window handle, in that order, so the panel does
            // not keep keystrokes meant for the sheet.
            _eventService.Subscribe("ExcelClick", "ExcelComponent", (parameter) =>
            {
                // Clear Audit tool focus
                Dispatcher.CurrentDispatcher.Invoke(new Action(() =>
                {
                    Keyboard.ClearFocus();
                }));

                // Set the External Application Focus
                Dispatcher.CurrentDispatcher.Invoke(new Action(() =>
                {
                    AuditViewModelSC.SetFocus(_excelComponent.OfficeHandle);
                }));
                return;
            });

            // Each command pairs an execute handler with a can-execute check that reads
            // CurrentCellViewModel, AuditMode or _history.
            _changeGraphLayoutCommand = new DelegateCommand(OnChangeGraphLayout, CanChangeGraphLayout);
            _redrawGraphCommand = new DelegateCommand(OnRedrawGraph, CanRedrawGraph);
            _clearHistoryCommand = new DelegateCommand(OnClearHistory, CanClearHistory);

            // Runs last because it calls SelectAddress, which needs _excelComponent, _eventService
            // and SyncContext to be set already.
            InitializeModel();
        }


        /// <summary>
        /// Container-based construction: IsInProcess comes from the application context, and the
        /// component, event service and optional sync context are resolved rather than passed in.
        /// Only the ExcelAddress change is subscribed here, not the ExcelClick focus handler.
        /// </summary>
        public AuditViewModelSC(IContainer container, AuditMode auditMode)
        {
            var context = container.Resolve<IApplicationContext>();
            IsInProcess = context.IsInProcess;
            AuditMode = auditMode;
            _selectedAuditMode = auditMode;

            _excelComponent = container.Resolve<IExcelComponent>();

            // grab the current sync ctx when built - make sure someone built it before calling here
            ISyncContext ctx;
            // TryResolve leaves SyncContext null when no context is registered, in which case
            // formula tracing is skipped entirely.
            if (container.TryResolve(out ctx))
            {
                SyncContext = ctx;
                SyncContext.Run(false);
            }

            _eventService = container.Resolve<IEventService>();
            _eventService.Subscribe("PropertyChanged", "ExcelComponent", (parameter) => {
                if ((String)parameter != "ExcelAddress")
                    return;

                SelectAddress(_excelComponent.ExcelAddress);
            });

            _changeGraphLayoutCommand = new DelegateCommand(OnChangeGraphLayout, CanChangeGraphLayout);
            _redrawGraphCommand = new DelegateCommand(OnRedrawGraph, CanRedrawGraph);
            _clearHistoryCommand = new DelegateCommand(OnClearHistory, CanClearHistory);

            InitializeModel();
        }

        /// <summary>
        /// Creates the four formula collections, wires chain relinking, sets the layout defaults
        /// and ShowValues, traces the active cell, works out RunningOutOfProcess and merges
        /// configured hotkeys into the navigation key map. The collections must exist before
        /// SelectAddress runs.
        /// </summary>
        private void InitializeModel()
        {
            Formulas = new ObservableCollection<Formula>();
            IntermediateCells = new ObservableCollection<Formula>();
            PreTraceCells = new ObservableCollection<Formula>();
            PostTraceCells = new ObservableCollection<Formula>();            

            // After any change to Formulas, each adjacent pair is treated as parent and child: the
            // parent's old selected token is detached, then its tokens are scanned and the one
            // equal to the child's CreationToken is linked to the child and made the parent's
            // SelectedToken. Example: for [A, B] where B was opened from A's token "C5", that
            // token's Formula becomes B. The last formula is never a parent, so its SelectedToken
            // is left as is.
            Formulas.CollectionChanged += (a, b) =>
            {
                // clear selected tokens
                for (int i = 0; i < Formulas.Count - 1; i++)
                {
                    var parent = Formulas[i];
                    var child = Formulas[i + 1];

                    if (parent.SelectedToken != null)
                    {
                        parent.SelectedToken.Formula = null;
                        parent.SelectedToken = null;
                    }

                    foreach (var token in parent.Tokens)
                    {
                        // Tokens before the match are reset to null; the break leaves tokens after
                        // the match untouched.
                        token.Formula = null;

                        if (token == child.CreationToken)
                        {
                            token.Formula = child;
                            parent.SelectedToken = token;
                            break;
                        }
                    }
                }

                // StartCell, CurrentCell and the flags built on them are computed from Formulas,
                // so they are re-announced on every collection change.
                OnPropertyChanged("StartCell");
                OnPropertyChanged("CurrentCell");
                OnPropertyChanged("HasStartCell");
                OnPropertyChanged("HasCurrentCell");
                OnPropertyChanged("ShowStartCell");
            };
            AlgorithmTypes = new string[] { "EfficientSugiyama", "Circular", "Tree", "FR", "BoundedFR", "KK", "ISOM", "LinLog", "CompoundFDP" };
            // Matches index 0 of AlgorithmTypes, which is where _currentLayout starts, so the
            // first layout command moves to "Circular".
            LayoutAlgorithmType = "EfficientSugiyama";
            // Assigning through the setter means a stored true differs from the false field
            // default, so it is written back to preferences and metered; a stored false returns
            // early.
            ShowValues = PreferencesManager.Instance.Preferences.SmartTracePreferences.ShowValues;

            // Preseed with current address
            SelectAddress(_excelComponent.ActiveAddress);

            // Smart-client instances are always treated as out of process. Otherwise the workbook
            // macro result is cast to bool, and when it is false the Office version decides: 11 or
            // lower gives true, 12 gives false.
            if (_isSmartClient)
            {
                RunningOutOfProcess = true;
            }
            else
            {
                RunningOutOfProcess = (bool)_excelComponent.RunMacro("InvokeOutOfProc");
                if (!RunningOutOfProcess)
                    RunningOutOfProcess = _excelComponent.OfficeVersion <= 11;
            }

            // determine key states for smart trace navigation keys
            try
            {
                // Configured hotkeys are added on top of the defaults in _navigationKeys, keyed by
                // their key state, so a configured key can map to the same action as a default key
                // and a configured key equal to a default key replaces that default's action.
                var hkManagerModel = HotKeyManager.Model.HotKeyManagerModel.LoadFromXml();
                var excel = hkManagerModel.Applications.FirstOrDefault(oa => oa.Name.Contains("Excel"));
                if (excel != null)
                {
                    var stc = excel.Categories.FirstOrDefault(c => c.Type.Contains("SmartTrace"));
                    if (stc != null)
                    {
                        var hk = stc.HotKeys.FirstOrDefault(k => k.Label.Equals("Up", StringComparison.InvariantCultureIgnoreCase));
                        if (hk != null)
                        {
                            // The indexer adds or overwrites, so a duplicate key state across
                            // labels keeps the action assigned last in this sequence.
                            _navigationKeys[hk.GetKeyState(dualKeys: true)] = NavigationKey.Up;
                        }
                        hk = stc.HotKeys.FirstOrDefault(k => k.Label.Equals("Down", StringComparison.InvariantCultureIgnoreCase));
                        if (hk != null)
                        {
                            _navigationKeys[hk.GetKeyState(dualKeys: true)] = NavigationKey.Down;
                        }
                        hk = stc.HotKeys.FirstOrDefault(k => k.Label.Equals("Left", StringComparison.InvariantCultureIgnoreCase));
                        if (hk != null)
                        {
                            _navigationKeys[hk.GetKeyState(dualKeys: true)] = NavigationKey.Left;
                        }
                        hk = stc.HotKeys.FirstOrDefault(k => k.Label.Equals("Right", StringComparison.InvariantCultureIgnoreCase));
                        if (hk != null)
                        {
                            _navigationKeys[hk.GetKeyState(dualKeys: true)] = NavigationKey.Right;
                        }
                        hk = stc.HotKeys.FirstOrDefault(k => k.Label.Equals("Next", StringComparison.InvariantCultureIgnoreCase));
                        if (hk != null)
                        {
                            _navigationKeys[hk.GetKeyState(dualKeys: true)] = NavigationKey.Next;
                        }
                        hk = stc.HotKeys.FirstOrDefault(k => k.Label.Equals("Previous", StringComparison.InvariantCultureIgnoreCase));
                        if (hk != null)
                        {
                            _navigationKeys[hk.GetKeyState(dualKeys: true)] = NavigationKey.Prev;
                        }
                        hk = stc.HotKeys.FirstOrDefault(k => k.Label.Equals("Start SmartTrace", StringComparison.InvariantCultureIgnoreCase));
                        if (hk != null)
                        {
                            _navigationKeys[hk.GetKeyState(dualKeys: true)] = NavigationKey.StartSmartTrace;
                        }
                        hk = stc.HotKeys.FirstOrDefault(k => k.Label.Equals("Start Precedents", StringComparison.InvariantCultureIgnoreCase));
                        if (hk != null)
                        {
                            _navigationKeys[hk.GetKeyState(dualKeys: true)] = NavigationKey.StartPrecedents;
                        }
                        hk = stc.HotKeys.FirstOrDefault(k => k.Label.Equals("Start Dependents", StringComparison.InvariantCultureIgnoreCase));
                        if (hk != null)
                        {
                            _navigationKeys[hk.GetKeyState(dualKeys: true)] = NavigationKey.StartDependents;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while loading or reading the hotkey model is logged and the default
                // key map stays in effect; the three Start actions have no default entry.
                ex.Log(MethodBase.GetCurrentMethod(), "Unable to determine smart trace navigation keys, defaulting to predefined keystrokes.");
            }
        }
        /// <summary>
        /// Default key map. The Prev entry differs from the Next entry only in its third flag;
        /// lookups depend on KeyState equality over all five values.
        /// </summary>
        private Dictionary<HotKeyManager.Model.KeyState, NavigationKey> _navigationKeys = new Dictionary<HotKeyManager.Model.KeyState, NavigationKey>()
        {
                { new HotKeyManager.Model.KeyState(false, false, false, Key.Tab, true), NavigationKey.Next },
                { new HotKeyManager.Model.KeyState(false, false, true, Key.Tab, true), NavigationKey.Prev },
                { new HotKeyManager.Model.KeyState(false, false, false, Key.Up, true), NavigationKey.Up },
                { new HotKeyManager.Model.KeyState(false, false, false, Key.Down, true), NavigationKey.Down },
                { new HotKeyManager.Model.KeyState(false, false, false, Key.Left, true), NavigationKey.Left },
                { new HotKeyManager.Model.KeyState(false, false, false, Key.Right, true), NavigationKey.Right }
        };

        /// <summary>
        /// Returns the live dictionary, so callers see entries merged during InitializeModel.
        /// </summary>
        public IDictionary<HotKeyManager.Model.KeyState, AuditViewModelSC.NavigationKey> NavigationKeys
        {
            get { return _navigationKeys; }
        }

        public enum NavigationKey { Up, Down, Left, Right, Next, Prev, StartSmartTrace, StartPrecedents, StartDependents };

        // Window Focus
        [DllImport("user32.dll", EntryPoint = "SetFocus")]
        private static extern IntPtr SetFocus(IntPtr hWnd);


        // Event Handling
        public event EventHandler SelectedFormula;

        private FrameworkElement _focusedView;
        /// <summary>
        /// Raises a change only when a different element is assigned.
        /// </summary>
        public FrameworkElement FocusedView
        {
            get { return _focusedView; }
            set
            {
                if (_focusedView == value)
                    return;
                _focusedView = value;
                OnPropertyChanged("FocusedView");
            }
        }

        public IExcelComponent ExcelComponent
        {
            get { return _excelComponent; }
        }

        /// <summary>
        /// Set once in a constructor, from scHost or from the application context.
        /// </summary>
        public bool IsInProcess { get; private set; }

        /// <summary>
        /// Set once in InitializeModel from the rules described there.
        /// </summary>
        public bool RunningOutOfProcess { get; private set; }

        private bool _showValues = false;
        /// <summary>
        /// Each real change is saved to the SmartTrace preferences immediately and reported through
        /// metering; assigning the current value does nothing.
        /// </summary>
        public bool ShowValues
        {
            get { return _showValues; }
            set
            {
                if (_showValues == value)
                    return;

                _showValues = value;
                PreferencesManager.Instance.Preferences.SmartTracePreferences.ShowValues = value;
                PreferencesManager.Instance.SavePreferences();

                OnPropertyChanged("ShowValues");
                MeteringUtil.SendMeteringTail(MeteringUtil.MeteringAction.ShowValues);
                    

            }
        }

        private bool _isBusy;
        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                if (_isBusy == value)
                    return;
                _isBusy = value;
                OnPropertyChanged("IsBusy");
            }
        }

        private bool _applyNameToWorkbook = false;
        /// <summary>
        /// Only a change to true triggers the workbook call, and only when the current cell has a
        /// non-empty AppliedName; changing to false just records the flag.
        /// </summary>
        public bool ApplyNameToWorkbook
        {
            get { return _applyNameToWorkbook; }
            set
            {
                if (_applyNameToWorkbook == value)
                    return;

                _applyNameToWorkbook = value;
                if (value && CurrentCell != null && !string.IsNullOrEmpty(CurrentCell.AppliedName))
                    CurrentCell.ApplyNameToWorkbook(CurrentCell.AppliedName);
                OnPropertyChanged("ApplyNameToWorkbook");
            }
        }

        /// <summary>
        /// Ordered trace chain: index 0 is the start cell and the last item is the cell being
        /// examined.
        /// </summary>
        public ObservableCollection<Formula> Formulas { get; private set; }
        /// <summary>
        /// Mirrors Formulas, kept in sync by UpdateIntermediateCells.
        /// </summary>
        public ObservableCollection<Formula> IntermediateCells { get; private set; }
        /// <summary>
        /// Holds only the start cell after each update.
        /// </summary>
        public ObservableCollection<Formula> PreTraceCells { get; private set; }
        /// <summary>
        /// Cleared on each update and not filled in this class.
        /// </summary>
        public ObservableCollection<Formula> PostTraceCells { get; private set; }

        public Formula StartCell
        {
            get { return Formulas.Count > 0 ? Formulas[0] : null; }
        }

        public Formula CurrentCell
        {
            // The last formula in the chain, or null when the chain is empty.
            get  { return Formulas.Count > 0 ? Formulas[Formulas.Count - 1] : null; }
            
            // Assigning appends, so the assigned formula becomes the new last item and is what the
            // getter returns next.
            set { Formulas.Add(value); }
        }

        public bool HasStartCell { get { return StartCell != null; } }

        public bool HasCurrentCell { get { return CurrentCell != null; } }

        /// <summary>
        /// False when the chain has one formula, since StartCell and CurrentCell are then the same
        /// object, and also false when the chain is empty, since both are null.
        /// </summary>
        public bool ShowStartCell { get { return StartCell != CurrentCell; } }


        /// <summary>
        /// Rebranches the trace from a token: the branch hanging off the owner's currently selected
        /// token is removed first, then the token's address is resolved and a new formula is
        /// appended with this token as its creation token. When no address can be resolved the old
        /// branch stays removed and nothing is added.
        /// </summary>
        public void SelectFormulaToken(FormulaToken token)
        {
            if (token == null)
                throw new ArgumentNullException("token");

            if (token.OwnerFormula.SelectedToken != null)
            {
                ClearFormula(token.OwnerFormula.SelectedToken.Formula);
            }

            // With AutoOpenWorkbooks on, the token text is replaced by whatever the component
            // returns, so the address is parsed from that new text and the token keeps it.
            if (Infrastructure.Preferences.PreferencesManager.Instance.Preferences.SmartTracePreferences.AutoOpenWorkbooks)
            {
                token.Text = _excelComponent.TestForWorkbookRangeAndOpen(token.Text);
            }
            var address = FormulaParser.GetAddress(token.Text, token.OwnerFormula);            
            if (address == null)
            {
                return;
            }

            SelectFormula(address, token);

        }


        /// <summary>
        /// Decides whether a token should be shown as a cell reference. Cheap textual tests run
        /// first and the Excel lookup runs last: empty, longer than 255 characters, containing a
        /// space, IF/AND/OR/SUM in any case, or starting with a character other than a letter,
        /// quote, '[', '$', ':' or '.' give false. For example, "1.5" (when not accepted by
        /// Utils.IsExcelCell) fails the first-character test.
        /// </summary>
        public bool IsAddressValid(string address)
        {
            if (string.IsNullOrEmpty(address))
                return false;

            if (address.Length > 255)
                return false;

            // A string accepted as a plain cell returns true before the space and keyword tests.
            if (Utils.IsExcelCell(address))
                return true;

            if (address.IndexOf(' ') >= 0)
                return false;

            if (string.Compare(address, "IF", true) == 0)
                return false;
            if (string.Compare(address, "AND", true) == 0)
                return false;
            if (string.Compare(address, "OR", true) == 0)
                return false;
            if (string.Compare(address, "SUM", true) == 0)
                return false;

            char first = address[0];
            if (!char.IsLetter(first) && first != '\'' && first != '[' && first != '$' && first != ':' && first != '.')
                return false;

            // Final check asks the Excel component to resolve the text on the current dispatcher;
            // any exception from that lookup counts as not an address.
            try
            {
                ExcelAddress addr = null;
                Dispatcher.CurrentDispatcher.Invoke(new Action(() =>
                {
                    addr = _excelComponent.GetAddress(address);
                }));
                return addr != null;
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// Brings IntermediateCells in line with Formulas without rebuilding it: entries no longer
        /// in the chain are removed, chain entries not present are appended, and every chain
        /// formula gets full opacity. Then PreTraceCells is reset to just the start cell, which is
        /// flagged as the end of the trace.
        /// </summary>
        private void UpdateIntermediateCells()
        {
            var list = new List<Formula>();
            for (int i = 0; i < Formulas.Count; i++)
            {
                list.Add(Formulas[i]);
            }

            for (int i = 0; i < IntermediateCells.Count; i++)
            {
                if (!list.Contains(IntermediateCells[i]))
                {
                    IntermediateCells.Remove(IntermediateCells[i]);
                    // Steps back after a removal so the item that shifted into slot i is still
                    // checked.
                    i--;
                }
            }

            for (int i = 0; i < Formulas.Count; i++)
            {
                if (!IntermediateCells.Contains(Formulas[i]))
                {
                    IntermediateCells.Add(Formulas[i]);
                }

                Formulas[i].Opacity = 1.0;
            }

            PreTraceCells.Clear();
            PostTraceCells.Clear();

            if (StartCell != null)
            {
                PreTraceCells.Add(StartCell);
                StartCell.IsEndTrace = true;
            }
        }

        /// <summary>
        /// Starts a new trace: the chain is cleared and the address becomes the new start cell with
        /// no creation token. A null address leaves the current chain untouched.
        /// </summary>
        public void SelectAddress(ExcelAddress address)
        {
            if (address == null)
                return;

            Formulas.Clear();

            SelectFormula(address, null);
        }

        /// <summary>
        /// First stage of adding a formula: reads the raw formula and splits it into tokens, then
        /// runs the second stage on the current dispatcher. IsBusy is set before the work and
        /// cleared on success or on an exception in either stage; SelectedFormula is raised only
        /// after a successful add.
        /// </summary>
        private void SelectFormula(ExcelAddress address, FormulaToken creationToken)
        {
            
            IList<string> tokens = null;

            // Without a sync context nothing is traced, and the panel is not marked busy.
            if (SyncContext == null)
            {
                return;
            } 

            IsBusy = true;

            try
            {
                // Get raw formula            
                var formulaString = _excelComponent.GetCellFormula(address);
                tokens = FormulaParser.GetTokens(formulaString);

                Dispatcher.CurrentDispatcher.Invoke(new Action(() =>
                {
                    // Parse token from original
                    try
                    {
                        SelectFormula(address, creationToken, tokens);
                        IsBusy = false;
                        if (SelectedFormula != null)
                            SelectedFormula(this, EventArgs.Empty);
                    }
                    catch (Exception ex)
                    {
                        ex.Log(System.Reflection.MethodBase.GetCurrentMethod());
                        IsBusy = false;
                    }
                }));
            }
            catch (Exception ex)
            {
                ex.Log(MethodInfo.GetCurrentMethod());
                IsBusy = false;
            }

        }


        
        
        ///  <param name="address">The formula to add</param>
        ///  <param name="creationToken">The parent token</param>
        /// <param name="tokens">The formula already correctly parsed as tokens</param>
        private void SelectFormula(ExcelAddress address, FormulaToken creationToken, ICollection<string> tokens)
        {
            // These three events are published on the ExcelComponent channel before the active
            // cell is changed below; their names mark turning off sheet and cell activation and
            // starting to ignore cell changes.
            _eventService.PublishEvent("SheetActivateEventOff", "ExcelComponent", "SheetActivateEventOn");
            _eventService.PublishEvent("CellActivateEventOff", "ExcelComponent", "CellActivateEventOn");
            _eventService.PublishEvent("IgnoreCellChangeEventBegin", "ExcelComponent", "CellActivateEventOn");

            // we are going to go retrieve the target's dependents, so build a view model for the target so that we can later use because the navigation mechanism will
            // put the target into the CurrentCellViewModel...if that matters.
            if (SelectedAuditMode == AuditMode.DependentsTree)
            {
                // The cell view model is built from the target address, with the start cell's
                // address as the second argument when a chain exists and the target's own address
                // when it does not.
                CurrentCellViewModel = new CellViewModel(_excelComponent, address, HasStartCell ? StartCell.Address : address);
            }

            var formula = new Formula(this, address, creationToken);
            // An empty token list still gets a single space token, so Tokens[0] below always
            // exists; that token does not start with "=", so no value is read.
            if (tokens.Count == 0)
            {
                formula.Tokens.Add(new FormulaToken(formula, " "));
            } 
            else 
            {
                // Each token is checked with IsAddressValid as it is created, which can mean one
                // Excel lookup per token.
                foreach (var token in tokens.Select(token => new FormulaToken(formula, token) {IsCellReference = IsAddressValid(token) }))
                {
                    formula.Tokens.Add(token);
                }
            } 
            // The cell value is read only for formulas, judged by the first token after trimming.
            if (formula.Tokens[0].Text.Trim().StartsWith("="))
                formula.Value = _excelComponent.GetCellValue(address);
            
            // Colour index is the chain length before appending minus one: with only the start
            // cell present (Count 1) the new formula gets index 0, blue; with nine present it gets
            // index 8, purple; with ten it wraps to 0. The start cell itself gets no colour here.
            if (Formulas.Count > 0)
            {
                formula.SelectedColor = Brushes[(Formulas.Count - 1) % Brushes.Count];
            }

            // The new formula enters the chain with no selected token; the CollectionChanged
            // handler gives selected tokens only to formulas that have a child.
            if (formula.SelectedToken != null)
            {
                formula.SelectedToken.Formula = null;
                formula.SelectedToken = null;
            }

            Formulas.Add(formula);

            var currentCell = CurrentCell;
            // Excel's selection follows the new cell only when it is not already active, and never
            // in DependentsTree mode.
            if (currentCell != null && currentCell.Address != ExcelComponent.ActiveAddress &&
                SelectedAuditMode != AuditMode.DependentsTree)
            {
                SetActiveCell(currentCell.Address);
            }
            UpdateIntermediateCells();

        }

        // Private Helpers

        private void ClearFormula(Formula formula)
        {
            Formulas.Remove(formula);

            while (formula.SelectedToken != null)
            {
                formula = formula.SelectedToken.Formula;
                Formulas.Remove(formula);
            }
        }

        /// <summary>
        /// Moves Excel's selection and reports a navigation metering event; does nothing when there
        /// is no component.
        /// </summary>
        public void SetActiveCell(ExcelAddress address)
        {
            if (_excelComponent == null)
                return;
            _excelComponent.SetActiveCell(address);
            MeteringUtil.SendMeteringTail(MeteringUtil.MeteringAction.CellNavigate);
            
        }

        public ISyncContext SyncContext { get; private set; }

        /// <summary>
        /// Before navigating, the current start cell is recorded at the front of the active mode's
        /// history, so the newest entry is listed first.
        /// </summary>
        public void NavigateFromDependents(CellViewModel cvm)
        {

            // logic required for charting
            if (StartCell != null)
            {
                var historyEntry = new CellViewModel(_excelComponent, StartCell.Address, StartCell.Address);
                _history.Insert(0, historyEntry); // add to start of list
            }

            SetActiveCell(cvm.XlAddress);
        }

        /// <summary>
        /// Events are suspended around the move so the ExcelAddress change it causes does not
        /// restart the trace; any exception is discarded, and the finally block always restores
        /// event delivery.
        /// </summary>
        public void NavigateToCell(ExcelAddress cellAddress)
        {

            try
            {
                _excelComponent.EventsSuspended = true;
                _excelComponent.SetActiveCell(cellAddress);
                MeteringUtil.SendMeteringTail(MeteringUtil.MeteringAction.CellNavigate);
            }
            catch (Exception)
            {
            }
            finally
            {
                _excelComponent.EventsSuspended = false;
            }
        }


        /// <summary>
        /// Same suspension pattern as the ExcelAddress overload, but routed through SetActiveCell,
        /// which adds the null-component check and metering.
        /// </summary>
        public void NavigateToCell(string cellAddress)
        {

            try
            {
                _excelComponent.EventsSuspended = true;
                SetActiveCell(new ExcelAddress(cellAddress, false));
            }
            catch (Exception)
            { }
            finally
            {
                _excelComponent.EventsSuspended = false;
            }
        }

        

        /// <summary>
        /// Navigating to a history entry consumes it: the entry is removed after the cell is
        /// activated.
        /// </summary>
        public void NavigateFromHistory(CellViewModel cvm)
        {
            SetActiveCell(cvm.XlAddress);
            _history.Remove(cvm);
        }

        private readonly DelegateCommand _clearHistoryCommand;

        public ICommand ClearHistoryCommand
        {
            get { return _clearHistoryCommand; }
        }

        /// <summary>
        /// Clears only the collection selected for the current audit mode; the other modes'
        /// histories are kept.
        /// </summary>
        private void OnClearHistory(object parm)
        {
            _history.Clear();
        }

        /// <summary>
        /// Depends on the collection that History currently points to.
        /// </summary>
        private bool CanClearHistory(object parm)
        {
            return _history.Count > 0;
        }

        private readonly DelegateCommand _changeGraphLayoutCommand;

        public ICommand ChangeGraphLayoutCommand
        {
            get
            {
                return _changeGraphLayoutCommand;
            }
        }

        private int _currentLayout;

        /// <summary>
        /// Cycles through AlgorithmTypes: from the last entry (index 8 of nine) the index goes to
        /// 9, fails the length check and wraps to 0.
        /// </summary>
        private void OnChangeGraphLayout(object parm)
        {

            _currentLayout++;
            if (_currentLayout >= AlgorithmTypes.Length)
            {
                _currentLayout = 0;
            }

            LayoutAlgorithmType = AlgorithmTypes[_currentLayout];
        }

        /// <summary>
        /// Enabled only in CellGraph mode when the current cell view model holds a graph.
        /// </summary>
        private bool CanChangeGraphLayout(object parm)
        {
            if (CurrentCellViewModel == null) return false;
            return AuditMode == AuditMode.CellGraph && CurrentCellViewModel.TheCellGraph != null;
        }

        private readonly DelegateCommand _redrawGraphCommand;

        public ICommand RedrawGraphCommand
        {
            get { return _redrawGraphCommand; }
        }

        /// <summary>
        /// Does nothing when no graph exists; afterwards the cell view model holds the same graph
        /// instance as before.
        /// </summary>
        private void OnRedrawGraph(object parm)
        {
            if (CurrentCellViewModel != null && CurrentCellViewModel.TheCellGraph != null)
            {
                var tmp = CurrentCellViewModel.TheCellGraph;
                CurrentCellViewModel.TheCellGraph = null; // Dont remove, this trick forces the redraw
                CurrentCellViewModel.TheCellGraph = tmp;
            }
        }

        // selecting these algorithms would really mess things up
        private List<string> _exclusionAlgorithms = new List<string>() { "Circular", "Tree", "EfficientSugiyama" };
        /// <summary>
        /// Besides the CellGraph and graph checks, the current layout must not be one of the
        /// excluded algorithms.
        /// </summary>
        private bool CanRedrawGraph(object parm)
        {
            if (CurrentCellViewModel == null) return false;
            return AuditMode == AuditMode.CellGraph && CurrentCellViewModel.TheCellGraph != null
                                                    && !_exclusionAlgorithms.Contains(this.LayoutAlgorithmType);
        }

        /// <summary>
        /// Points at one of the per-mode collections; the AuditMode setter chooses which.
        /// </summary>
        private ObservableCollection<CellViewModel> _history;

        private ObservableCollection<CellViewModel> _dependentsHistory = new ObservableCollection<CellViewModel>();
        private ObservableCollection<CellViewModel> _dependentsTreeHistory = new ObservableCollection<CellViewModel>();
        private ObservableCollection<CellViewModel> _precedentsHistory = new ObservableCollection<CellViewModel>();
        private ObservableCollection<CellViewModel> _graphHistory = new ObservableCollection<CellViewModel>();

        /// <summary>
        /// The private setter picks the collection from the current AuditMode rather than from the
        /// value passed, and throws InvalidDataException for any mode without a history list.
        /// </summary>
        public ObservableCollection<CellViewModel> History
        {
            get { return _history; }

            private set
            {
                if (AuditMode == AuditMode.Precedents)
                    _history = _precedentsHistory;
                else if (AuditMode == AuditMode.DependentsTree)
                    _history = _dependentsTreeHistory;
                else if (AuditMode == AuditMode.CellGraph)
                {
                    _history = _graphHistory;
                }
                else throw new InvalidDataException();
                OnPropertyChanged("History");
            }
        }

        private CellViewModel _currentCellViewModel;

        /// <summary>
        /// A dependents tree whose top cell has more than this many dependents opens collapsed, for
        /// example 101 dependents gives IsExpanded false.
        /// </summary>
        private const int MaxDependentsToExpand = 100;
        /// <summary>
        /// Cached dependents tree, built on first read and discarded whenever CurrentCellViewModel
        /// is assigned.
        /// </summary>
        private CellDependentsViewModel _cellDependentsViewModel;

        /// <summary>
        /// This field is static, so the selected mode is shared by every instance, and each
        /// construction overwrites it.
        /// </summary>
        private static AuditMode _selectedAuditMode = AuditMode.Precedents;
        public AuditMode SelectedAuditMode
        {
            get { return _selectedAuditMode; }
            set { _selectedAuditMode = value; }
        }

        private AuditMode _auditMode = AuditMode.Precedents;
        /// <summary>
        /// Records the mode first, then switches History to that mode's list and announces the
        /// mode-dependent views. An unsupported mode throws after _auditMode has already been
        /// changed, and before any notification is raised.
        /// </summary>
        public AuditMode AuditMode
        {
            get { return _auditMode; }
            set
            {
                _auditMode = value;
                if (_auditMode == AuditMode.Precedents)
                {
                    History = _precedentsHistory;
                }
                else if (_auditMode == AuditMode.DependentsTree)
                {
                    History = _dependentsTreeHistory;
                }
                else if (_auditMode == AuditMode.CellGraph)
                {
                    History = _graphHistory;
                }
                else
                    throw new InvalidDataException();
                OnPropertyChanged("AuditMode");
                OnPropertyChanged("Precedents");
                OnPropertyChanged("CellDependentsViewModel");
                OnPropertyChanged("TheCellGraph");
            }
        }

        /// <summary>
        /// Every assignment, even of the same object, drops the cached dependents tree and
        /// re-announces the views derived from it.
        /// </summary>
        public CellViewModel CurrentCellViewModel
        {
            get { return _currentCellViewModel; }
            set
            {
                _currentCellViewModel = value;
                _cellDependentsViewModel = null;
                OnPropertyChanged("CurrentCellViewModel");
                OnPropertyChanged("Precedents");
                OnPropertyChanged("CellDependentsViewModel");
                OnPropertyChanged("TheCellGraph");
            }
        }

        /// <summary>
        /// Returns null outside Precedents mode or when there is no current cell view model.
        /// </summary>
        public List<CellViewModel> Precedents
        {
            get
            {
                if (CurrentCellViewModel != null && AuditMode == AuditMode.Precedents)
                    return CurrentCellViewModel.Precedents;
                return null;
            }
        }

        /// <summary>
        /// Built lazily only in DependentsTree mode; the top node wraps the current cell view model
        /// with a null second argument, and the result is cached until CurrentCellViewModel
        /// changes.
        /// </summary>
        public CellDependentsViewModel CellDependentsViewModel
        {
            get
            {
                if (CurrentCellViewModel != null && AuditMode == AuditMode.DependentsTree && _cellDependentsViewModel == null)
                {
                    var topDependentCellViewModel = new DependentCellViewModel(CurrentCellViewModel, null);
                    topDependentCellViewModel.IsExpanded = (topDependentCellViewModel.DependentsCount <= MaxDependentsToExpand);
                    _cellDependentsViewModel = new CellDependentsViewModel(topDependentCellViewModel);
                }
                return _cellDependentsViewModel;
            }
        }

        /// <summary>
        /// Returns null outside CellGraph mode or when there is no current cell view model.
        /// </summary>
        public CellGraph TheCellGraph
        {
            get
            {
                if (CurrentCellViewModel != null && AuditMode == AuditMode.CellGraph)
                    return CurrentCellViewModel.TheCellGraph;
                return null;
            }
        }


        /// <summary>
        /// Read from the current cell view model regardless of audit mode.
        /// </summary>
        public IEnumerable<FormulaTokenViewModel> Tokens
        {
            get
            {
                if (CurrentCellViewModel != null)
                    return CurrentCellViewModel.Tokens;
                return null;
            }
        }

        /// <summary>
        /// Fixed to the nine names set in InitializeModel; the layout command indexes into this
        /// array.
        /// </summary>
        public string[] AlgorithmTypes { get; private set; }

        private string _layoutAlgorithmType;
        /// <summary>
        /// Raises a change on every assignment, including the same value, so the redraw command's
        /// can-execute check can be refreshed.
        /// </summary>
        public string LayoutAlgorithmType
        {
            get
            {
                return _layoutAlgorithmType;
            }

            set
            {
                _layoutAlgorithmType = value;
                OnPropertyChanged("LayoutAlgorithmType");
            }
        }

    }
}
