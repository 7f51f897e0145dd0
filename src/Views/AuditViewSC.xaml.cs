/*
 * Code-behind for a WPF user control, created through a smart-client host adapter, that traces a
 * cell in one of two modes: precedents, shown as formula tokens of intermediate cells, and a
 * dependents tree. The constructor, or OnActivateRequested if setup has not finished, builds the
 * event service, sync context and view model, then Initialize wires the loaded, size, key and
 * focus handlers and the event-service subscriptions. Host messages, mode keys and the mode toggle
 * buttons switch AuditMode, publish "Show" and reapply keyboard focus. Close keys, and pressing
 * the key of the mode already shown, go through ToggleSmartTrace, which does nothing unless
 * IsInprocVisible is set. Scrolling of the intermediate cells is recomputed by AdjustScroll and
 * AdjustIntermediateScroll, which pick the visible cells and hand them to UpdateFormulas to split
 * the rest into pre-trace and post-trace lists.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;
using SC=Talrotro.Util.ServiceAdapters;
using Talrotro.OfficeTools.Infrastructure;
using Talrotro.OfficeTools.Infrastructure.Common.Extensions;
using Talrotro.OfficeTools.Infrastructure.Common;
using Talrotro.OfficeTools.Infrastructure.Common.Contracts;
using Talrotro.OfficeTools.Infrastructure.Common.Types;
using Talrotro.OfficeTools.Infrastructure.Preferences;
using Talrotro.OfficeTools.Infrastructure.Services;
using Talrotro.OfficeTools.Infrastructure.Services.Contracts;
using Talrotro.OfficeTools.Infrastructure.UI.Contracts;
using Talrotro.OfficeTools.Audit.ViewModels;
using Talrotro.Util;
using Talrotro.Util.Threading;
using Talrotro.OfficeTools.Audit.Model;
using Talrotro.OfficeTools.Audit.Util;
using NLog;
using Talrotro.OfficeTools.HotKeyManager.Model;
using ApiV3DataAdaptor;
using ApiV3DataAdaptor.Metering;
using WPFExtensions.Controls;
using Formula = Talrotro.OfficeTools.Audit.ViewModels.Formula;
using FormulaToken = Talrotro.OfficeTools.Audit.ViewModels.FormulaToken;

namespace Talrotro.OfficeTools.Audit.Views
{
	public partial class AuditViewSC : UserControl, IDisposable, IFocusable, IInProcView, SC.IUserInterfaceHostEventSink, SC.IMessageServiceEventSink
	{

		/// <summary>
		/// Factory for the host: it builds a new control and passes the cookie unchanged to the
		/// control's host adapter.
		/// </summary>
		public static System.Windows.UIElement CreateRootElement(object cookie)
		{
			return new AuditViewSC(cookie);
		}
		#region members

		// Fields
		private static readonly Logger LOGGER = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Set only in the constructor, which passes this control as both the user-interface sink
		/// and the message sink, so host callbacks arrive on the methods below.
		/// </summary>
		private readonly SC.SmartClientHostAdapter _smartClientHostAdapter = null;
		
		/// <summary>
		/// These three are visual children found in Loaded handlers and stay null until then;
		/// AdjustScroll returns early while the scroll bar is null.
		/// </summary>
		private ScrollBar _intermediateScrollBar;
		private Panel _intermediateCellsPanel;
		private ToggleButton _expanderToggleButton;

		/// <summary>
		/// Set when the view model raises SelectedFormula and consumed once by the
		/// intermediateCellsControl SizeChanged handler, which then scrolls to the bottom and
		/// clears it.
		/// </summary>
		private bool _selectedNewFormula = false;
		private AuditViewModelSC _viewModel;
		/// <summary>
		/// Guard that is true while AdjustScroll runs, so SizeChanged handlers fired by its scroll
		/// and padding changes do not also call ScrollToBottom.
		/// </summary>
		private bool _adjustingScroll;

		readonly IContainer _container;
		private IEventService _eventService;
		/// <summary>
		/// Tracks whether the dependents tree is the mode shown; ToggleButton_Click uses it to
		/// ignore clicks on the current mode, and ToggleSmartTrace uses it to pick which macro to
		/// run.
		/// </summary>
		private bool _isDependentsView = false;
		/// <summary>
		/// Dispose returns at once when Set reports true, so its body runs at most once per
		/// control.
		/// </summary>
		private BinaryAtomicVariable _disposedFlag = new BinaryAtomicVariable(0);

		/// <summary>
		/// These flags are kept by the keyboard focus handlers of the dependents tree and the
		/// showValues box; IsFocused returns the one that matches the current mode.
		/// </summary>
		private bool _dependentsTreeHasFocus;
		private bool _precedentsHasFocus;

		/// <summary>
		/// The constructor in this file sets this to true, so the smart-client branches below are
		/// the ones taken when the control is built here.
		/// </summary>
		private readonly bool _isSmartClient;
		/// <summary>
		/// Becomes true once the view model and Initialize are set up; OnActivateRequested repeats
		/// that setup only while it is false.
		/// </summary>
		private bool _isViewModelInit;
		/// <summary>
		/// Stamped at each activation; the mode keys compare key-up time against it, so a key-up
		/// soon after opening does not close the pane again.
		/// </summary>
		private DateTime formJustOpenedAt;
		
		#endregion

		#region ctors

		/// <summary>
		/// The order matters: the adapter captures the current SynchronizationContext,
		/// InitializeComponent creates the named elements that Initialize attaches handlers to, and
		/// the view model goes to both ViewModel and DataContext before the DataContextChanged
		/// handler exists. The ViewModel setter ignores any later assignment once it holds a value.
		/// </summary>
		public AuditViewSC(object cookie)
		{
			_isSmartClient = true;
			_smartClientHostAdapter = new SC.SmartClientHostAdapter(cookie, System.Threading.SynchronizationContext.Current, this, this);
			InitializeComponent();

		    _eventService = new EventService();
			SyncContext = new SyncContext();
			SyncContext.Run(false);

			DataContext = ViewModel = new AuditViewModelSC(SyncContext, _eventService, _smartClientHostAdapter.OfficeApplicationMoniker, AuditMode.Precedents, _smartClientHostAdapter);

			Initialize();

			_isViewModelInit = true;
		}
		
		/// <summary>
		/// Reads the "Message" entry and compares it case-insensitively. "ChangeTo:" messages
		/// toggle: if that mode is already shown the pane closes through ToggleSmartTrace,
		/// otherwise the mode switches, "Show" is published and focus is reapplied. "SetTo:"
		/// messages only switch the mode. A missing "Message" key throws KeyNotFoundException,
		/// which the empty catch swallows along with any other error.
		/// </summary>
		public void OnOnewayMessageReceived(IDictionary<string, string> onewayMessage) {
			try {
				string message = onewayMessage["Message"];
				if (string.Compare(message, "ChangeTo:Dependents", true) == 0) {
					if (_viewModel.AuditMode == AuditMode.DependentsTree) {
						ToggleSmartTrace(false);
					} else {
						_isDependentsView = true;
						ViewModel.AuditMode = AuditMode.DependentsTree;	
						ViewModel.SelectedAuditMode = ViewModel.AuditMode;	
						_eventService.PublishEvent("Show", "ExcelComponent", "Show");						
						Focus();
						ApplyKeyboardFocus();
					}
				}
				
				// This if starts a new chain, so a "ChangeTo:Dependents" message is also tested
				// here, but it matches none of the later strings.
				if (string.Compare(message, "SetTo:Dependents", true) == 0) {
					if (_viewModel.AuditMode != AuditMode.DependentsTree) {
						_isDependentsView = true;
						ViewModel.AuditMode = AuditMode.DependentsTree;	
						ViewModel.SelectedAuditMode = ViewModel.AuditMode;
						// Invoking an empty action at Render priority blocks until the dispatcher
						// has handled queued work of higher priority, such as data binding from
						// the mode change, before the call returns.
						Dispatcher.Invoke(() => {}, DispatcherPriority.Render);
					}
				}  else if (string.Compare(message, "ChangeTo:Precedents", true) == 0) {
					if (_viewModel.AuditMode == AuditMode.Precedents) {
						ToggleSmartTrace(false);
					} else {
						_isDependentsView = false;
						ViewModel.AuditMode = AuditMode.Precedents;	
						ViewModel.SelectedAuditMode = ViewModel.AuditMode;	
						_eventService.PublishEvent("Show", "ExcelComponent", "Show");						
						Focus();
						ApplyKeyboardFocus();
					}
				} else if (string.Compare(message, "SetTo:Precedents", true) == 0) {
					if (_viewModel.AuditMode != AuditMode.Precedents) {
						_isDependentsView = false;
						ViewModel.AuditMode = AuditMode.Precedents;
						ViewModel.SelectedAuditMode = ViewModel.AuditMode;
						Dispatcher.Invoke(() => {}, DispatcherPriority.Render);
					}
				} else if (string.Compare(message, "EmitShowEvent", true) == 0) {
					_eventService.PublishEvent("Show", "ExcelComponent", "Show");						
					Focus();
					ApplyKeyboardFocus();
				}
			}
			catch (Exception) {
			}
		}

		/// <summary>
		/// Request messages get no response from this control.
		/// </summary>
		public void OnRequestMessageReceived(object requestCorrelator, IDictionary<string, string> requestMessage) { }

		/// <summary>
		/// The finalizer only calls Dispose, which sets the flag and suppresses finalization.
		/// </summary>
		~AuditViewSC()
		{
			Dispose();
		}

		#endregion

		/// <summary>
		/// Runs once per setup, from the constructor or OnActivateRequested. The handlers are
		/// lambdas, so they cannot be detached later.
		/// </summary>
		private void Initialize()
		{
			new ZoomControl();

			try {
				// Type.GetType with only a name returns null when the type is not found; any
				// exception it does throw is logged and ignored.
				Type.GetType("System.Windows.Controls.DataGrid");
			} catch (Exception e) {
				e.Log(MethodBase.GetCurrentMethod());
			}			

			// Once loaded, the expander's inner ToggleButton is cached; PrecedentsKeyDown focuses
			// it for the Next key and falls back to the expander itself while it is null.
			detailDualHeaderExpander.Loaded += (s, e) =>
				{
				_expanderToggleButton = detailDualHeaderExpander.FindVisualChild<ToggleButton>();
				};

			// Return flips the box: false becomes true, while true or null becomes false, because
			// IsChecked == false is false for both.
			showValues.PreviewKeyDown += (s, e) =>
				{
				if (e.Key == Key.Return) {
					showValues.IsChecked = (showValues.IsChecked == false);
				}
				};

			// The cast throws for a DataContext of another type; a null DataContext gives null,
			// which the ViewModel setter ignores, as it does any value once a view model is set.
			DataContextChanged += (s, e) =>
				{
					ViewModel = (AuditViewModelSC)DataContext;
				};

			// After the scroll viewer loads, a resize of mainBorder scrolls to the bottom unless
			// AdjustScroll is running, each scroll bar value change recomputes the visible cells,
			// and one AdjustScroll runs at once.
			intermediateScrollViewer.Loaded += (a, b) =>
				{
					mainBorder.SizeChanged += (s, e) =>
						{
						if (_adjustingScroll) {
							return;
						}
						intermediateScrollViewer.ScrollToBottom();
						};

					_intermediateScrollBar = intermediateScrollViewer.FindVisualChild<ScrollBar>();
					if (_intermediateScrollBar != null) {
						_intermediateScrollBar.ValueChanged += (s, e) =>
							{
							AdjustScroll();
							};
					}
					AdjustScroll();
				};


			// Scrolls to the bottom only on the first resize after a new formula is selected, then
			// clears the flag.
			intermediateCellsControl.SizeChanged += (s, e) =>
				{
					if (_adjustingScroll || !_selectedNewFormula) {
						return;
					}
					_selectedNewFormula = false;
					intermediateScrollViewer.ScrollToBottom();
				};

			intermediateCellsControl.Loaded += (s, e) =>
				{
				_intermediateCellsPanel = intermediateCellsControl.FindVisualChild<Panel>();
				};

			// WPF calls the OnPreviewKeyUp override as a class handler before these instance
			// handlers, and instance handlers added with += are skipped once e.Handled is true, so
			// AuditViewPreviewKeyUp runs only for key-ups the override leaves unhandled.
			PreviewKeyDown += AuditViewPreviewKeyDown;
			PreviewKeyUp += AuditViewPreviewKeyUp;

			GotFocus += AuditView_GotFocus;
            IsVisibleChanged += AuditView_IsVisibleChanged;
            
			// Subscriptions: the last workbook closing closes the pane, activating a workbook
			// clears the active cell through SetActiveCell(null), and in smart-client mode a focus
			// request focuses this control and reapplies keyboard focus.
			if(_eventService!=null)
			{
			_eventService.Subscribe("LastWorkbookClosing", "ExcelComponent", (parameter) =>
			{
				ToggleSmartTrace(false);
			});

			_eventService.Subscribe("WorkbookActivated", "ExcelComponent", (parameter) =>
			{
				ViewModel.ExcelComponent.SetActiveCell(null);
			});
			
			if (_isSmartClient) {
				_eventService.Subscribe("ReapplyComponentFocus", "ExcelComponent", (parameter) =>
				{
					Focus();
					ApplyKeyboardFocus();
				});
			}
            }
		}

		#region keyboard handling
        
        /// <summary>
        /// Only in smart-client mode: on becoming visible it takes focus, publishes "Show" and sets
        /// IsInprocVisible; on hiding it clears the flag, which makes ToggleSmartTrace and
        /// PrecedentsKeyDown do nothing.
        /// </summary>
        private void AuditView_IsVisibleChanged (object sender, DependencyPropertyChangedEventArgs e) {
        	if (_isSmartClient) {
				if ((bool)e.NewValue) {	
					Focus();
					ApplyKeyboardFocus();	
					_eventService.PublishEvent("Show", "ExcelComponent", "Show");
					IsInprocVisible = true;		
				} else {
					IsInprocVisible = false;
				}
			}
        }

        /// <summary>
        /// GotFocus is a bubbling routed event, so this runs whenever focus lands on this control
        /// or any element inside it.
        /// </summary>
        private void AuditView_GotFocus(object sender, RoutedEventArgs e)
        {
            FocusManager.SetFocusedElement(this, null);
        }

		/// <summary>
		/// Mapped mode keys are handled first, and each path sets e.Handled and returns.
		/// StartPrecedents while already in precedents closes only if more than 500 ms have passed
		/// since activation: a key-up at 300 ms does nothing, one at 800 ms closes. StartDependents
		/// in dependents mode ignores key-ups within 200 ms. Escape and Return are then handled
		/// below, and other keys fall through to the base call and the final event.
		/// </summary>
		protected override void OnPreviewKeyUp(KeyEventArgs e)
		{
			if (_isSmartClient && _smartClientHostAdapter != null) {
				var key = new KeyState(
				(e.KeyboardDevice.Modifiers & ModifierKeys.Control) == ModifierKeys.Control,
				(e.KeyboardDevice.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt,
				(e.KeyboardDevice.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift,
				e.Key);

				if (_viewModel.NavigationKeys.ContainsKey(key)) {
					switch (_viewModel.NavigationKeys[key]) {
						case AuditViewModelSC.NavigationKey.StartSmartTrace:
							e.Handled = true;
							ToggleSmartTrace(false);
							return;
						
						case AuditViewModelSC.NavigationKey.StartPrecedents:
							e.Handled = true;
							if (_viewModel.AuditMode == AuditMode.Precedents) {
								if ((DateTime.Now - formJustOpenedAt).TotalMilliseconds > 500) {
									ToggleSmartTrace(false);
								}
							} else {
								_isDependentsView = false;
								ViewModel.AuditMode = AuditMode.Precedents;	
								ViewModel.SelectedAuditMode = ViewModel.AuditMode;				
								_eventService.PublishEvent("Show", "ExcelComponent", "Show");						
								Focus();
								ApplyKeyboardFocus();
							}
							return;
						
						case AuditViewModelSC.NavigationKey.StartDependents:
							e.Handled = true;
							if (_viewModel.AuditMode == AuditMode.DependentsTree) {
								if ((DateTime.Now - formJustOpenedAt).TotalMilliseconds <= 200) {
									return;
								}
								ToggleSmartTrace(false);
								return;
							} else {
								_isDependentsView = true;							
								ViewModel.AuditMode = AuditMode.DependentsTree;	
								ViewModel.SelectedAuditMode = ViewModel.AuditMode;			
								_eventService.PublishEvent("Show", "ExcelComponent", "Show");						
								Focus();
								ApplyKeyboardFocus();
							}
							return;
					}
				}
			}
				
			// Return in the dependents tree navigates to the focused item's cell and updates the
			// annotations between the ignore-begin and ignore-end events; if the source is not a
			// tree item bound to a DependentCellViewModel it returns there.
			if (e.Key == Key.Escape || e.Key == Key.Return) {
				if (_viewModel.AuditMode == AuditMode.DependentsTree && e.Key == Key.Return) {
					_eventService.PublishEvent("IgnoreCellChangeEventBegin", "ExcelComponent", "IgnoreCellChangeEventBegin");
					var treeViewItem = e.OriginalSource as TreeViewItem;
					if (treeViewItem == null || !(treeViewItem.DataContext is DependentCellViewModel)) {
						return;
					}
					var dependentCellViewModel = (DependentCellViewModel)treeViewItem.DataContext;
					_viewModel.NavigateToCell(dependentCellViewModel.Cell.XlAddress);
					UpdateDependentsAnnotations(dependentCellViewModel.Cell.XlAddress);
					_eventService.PublishEvent("IgnoreCellChangeEventEnd", "ExcelComponent", "IgnoreCellChangeEventEnd");					
				}
				// Return in precedents mode on any element other than a ScrollViewer, Hyperlink or
				// FormulaTokenView returns unhandled, so for example a TextBox keeps its own
				// Return handling.
				if (_viewModel.AuditMode == AuditMode.Precedents && e.Key == Key.Return && !(e.OriginalSource is ScrollViewer || e.OriginalSource is Hyperlink || e.OriginalSource is FormulaTokenView)) {
					return;
				}
				// Escape always closes, Return closes only when the CloseOnEnterKey preference is
				// set, and only Escape asks ToggleSmartTrace to reselect the starting cell.
				if (e.Key == Key.Escape || PreferencesManager.Instance.Preferences.SmartTracePreferences.CloseOnEnterKey ) {
					//eat typed key if any while closing...
					try {
						if (0 <= Console.In.Peek()) {
							Console.In.ReadToEnd();
						}
					} catch {
					}

					// The smart-client branch returns after closing, so MouseOrKeyboardUp is not
					// published for the key that closed the pane.
					if (_isSmartClient) {
						e.Handled = true;
						Focus();
						ApplyKeyboardFocus();
						base.OnPreviewKeyUp(e);
						ToggleSmartTrace(e.Key == Key.Escape);
						return;
					} else {
						ToggleSmartTrace(e.Key == Key.Escape);
						e.Handled = true;
					}
				}
				// Any Escape or Return that gets this far is marked handled, including a Return
				// that did not close because CloseOnEnterKey is off.
				e.Handled = true;					
			}
			base.OnPreviewKeyUp(e);

			if (_isSmartClient) {
				_eventService.PublishEvent("MouseOrKeyboardUp", "ExcelComponent", "MouseOrKeyboardUp");
			}
		}

		/// <summary>
		/// Closes the pane only while IsInprocVisible is true. In smart-client mode the work is
		/// queued with BeginInvoke, so it runs after the current key handling ends: it drops
		/// keyboard focus, gives focus back to the host, deactivates, optionally reselects
		/// StartCell, and publishes the events that turn off cell and sheet activation. The other
		/// branch runs synchronously and picks the macro from _isDependentsView.
		/// </summary>
		private void ToggleSmartTrace(bool selectOriginalAddress)
		{
			if (IsInprocVisible) {
				if (_isSmartClient && _smartClientHostAdapter != null) {
					Dispatcher.BeginInvoke(
						new Action(
						()=>
						{
							Keyboard.ClearFocus();
							_smartClientHostAdapter.SetOfficeFocus();
							_smartClientHostAdapter.Deactivate(true);
							if (selectOriginalAddress) {
								_viewModel.ExcelComponent.SetActiveCell(_viewModel.StartCell.Address);
							}
							_eventService.PublishEvent("CellActivateEventOff", "ExcelComponent", "CellActivateEventOff");
							_eventService.PublishEvent("SheetActivateEventOff", "ExcelComponent", "SheetActivateEventOff");
							_eventService.PublishEvent("Deactivate", "Application", "Deactivate");
						}
						)
					);
				} else {
					if (selectOriginalAddress) {													
						Dispatcher.Invoke(() =>
							{	
								_eventService.PublishEvent("CellActivateEventOff", "ExcelComponent", "CellActivateEventOn");
								_eventService.PublishEvent("SheetActivateEventOff", "ExcelComponent", "SheetActivateEventOn");						
								_viewModel.ExcelComponent.SetActiveCell(_viewModel.StartCell.Address);
							});
					}
					Dispatcher.Invoke(() => 
					{
						if (_isDependentsView) {
							_viewModel.ExcelComponent.RunMacro("OnSmartTraceDependents");
						} else {
							_viewModel.ExcelComponent.RunMacro("OnSmartTrace");					
						}
					});
				}
			}
		}

		/// <summary>
		/// Maps the scroll bar position to a pixel offset, snaps it to a cell boundary and scrolls
		/// there, with _adjustingScroll set for the duration. A Maximum of zero or less means
		/// nothing scrolls, so every cell, 0 to Count-1, is treated as visible; an empty list gives
		/// the range 0 to -1 and no cell is marked.
		/// </summary>
		private void AdjustScroll()
		{
			if (_intermediateScrollBar == null) {
				return;
			}
			
			_adjustingScroll = true;
			if (_intermediateScrollBar.Maximum <= 0) {
				UpdateFormulas(ViewModel, 0, ViewModel.IntermediateCells.Count-1, _eventService);
			} else {
				// Proportional mapping: Value 30 with Maximum 120 and ScrollableHeight 400 gives
				// 30/120*400 = 100; a Value at or past Maximum goes straight to the full
				// ScrollableHeight.
				double verticalOffset = _intermediateScrollBar.Value < _intermediateScrollBar.Maximum
											? _intermediateScrollBar.Value/_intermediateScrollBar.Maximum*intermediateScrollViewer.ScrollableHeight
											: intermediateScrollViewer.ScrollableHeight;

				verticalOffset = AdjustIntermediateScroll(verticalOffset);
				
				// The snapped offset can grow by the alignment delta, so it is capped at the
				// scroll bar Maximum before scrolling.
				double offset = Math.Min(verticalOffset, _intermediateScrollBar.Maximum);
				intermediateScrollViewer.ScrollToVerticalOffset(offset);
			}
			_adjustingScroll = false;
		}
		#endregion

		#region handling the preview Keydown events

		/// <summary>
		/// Reached only for key-ups left unhandled by the OnPreviewKeyUp override; the branch taken
		/// depends on the current mode.
		/// </summary>
		private void AuditViewPreviewKeyUp(object sender, KeyEventArgs e)
		{
			_eventService.PublishEvent("UnsetExcelNavigationMode", "ExcelComponent", "UnsetExcelNavigationMode");
			if (_viewModel.AuditMode == AuditMode.Precedents) {
				PrecedentsKeyUp();
			}
			if (_viewModel.AuditMode == AuditMode.DependentsTree) {
				DependentsKeyUp(e);
			}
		}
		
		private void DependentsKeyUp (KeyEventArgs e)
		{
			// The original source is null unless the key-up came from a tree item, and selection
			// follows the AutoSelects preference.
			DependentsItemSelection((e.OriginalSource as TreeViewItem), PreferencesManager.Instance.Preferences.SmartTracePreferences.AutoSelects);
			return;
		}

		/// <summary>
		/// Navigates to the item's cell and refreshes the annotations only for a non-null item
		/// bound to a DependentCellViewModel and with the flag set; the mouse path passes true, so
		/// a click navigates whatever AutoSelects says. The steps sit between the ignore-begin and
		/// ignore-end events published to the event service.
		/// </summary>
		private void DependentsItemSelection(TreeViewItem treeViewItem, bool IsAutoSelectedOn) 
		{
			if (treeViewItem != null) {
				var dependentCellViewModel = (treeViewItem.DataContext as DependentCellViewModel);
				if (dependentCellViewModel != null && IsAutoSelectedOn) {
					_eventService.PublishEvent("IgnoreCellChangeEventBegin", "ExcelComponent", "IgnoreCellChangeEventBegin");
					_viewModel.NavigateToCell(dependentCellViewModel.Cell.XlAddress);
					UpdateDependentsAnnotations(dependentCellViewModel.Cell.XlAddress);
					_eventService.PublishEvent("IgnoreNextCellChangeEvent", "ExcelComponent", "IgnoreNextCellChangeEvent");
					_eventService.PublishEvent("IgnoreCellChangeEventEnd", "ExcelComponent", "IgnoreCellChangeEventEnd");
				}
			}
		}

		private void PrecedentsKeyUp()
		{	
			_eventService.PublishEvent("UnsetExcelNavigationMode", "ExcelComponent", "UnsetExcelNavigationMode");

			// Uses the keyboard-focused element, or the view model's FocusedView when that is not
			// a FrameworkElement, and searches up for the FormulaTokenView that holds it.
			var tokenView= (Keyboard.FocusedElement as FrameworkElement ?? ViewModel.FocusedView).GetVisualOrLogicalParent<FormulaTokenView>();
			if (tokenView == null) {
				return;
			}
			
			// The cast throws if the token view's DataContext is not a FormulaToken.
			var token = (FormulaToken) tokenView.DataContext;
			if (PreferencesManager.Instance.Preferences.SmartTracePreferences.AutoSelects) {
				token.SelectCommand.Execute(null);
			}
		}

		private void AuditViewPreviewKeyDown(object sender, KeyEventArgs e)
		{
			_eventService.PublishEvent("UnsetExcelNavigationMode", "ExcelComponent", "UnsetExcelNavigationMode");
			// In smart-client mode Escape is marked handled on key-down, so it does not reach the
			// focused element; the close itself happens on key-up.
			if (_isSmartClient && e.Key == Key.Escape) {
				e.Handled = true;
				return;
			}
			if (_viewModel.AuditMode == AuditMode.Precedents) {
				PrecedentsKeyDown(e);
			}
			if (_viewModel.AuditMode == AuditMode.DependentsTree) {
				DependentsKeyDown(e);
			}
		}
		
		/// <summary>
		/// Never moves the selection itself; it only marks e.Handled to block the TreeView's
		/// default move, and unmarked keys get the normal tree navigation.
		/// </summary>
		private void DependentsKeyDown (KeyEventArgs e) 
		{
			_eventService.PublishEvent("UnsetExcelNavigationMode", "ExcelComponent", "UnsetExcelNavigationMode");
			var view = Keyboard.FocusedElement as FrameworkElement ?? ViewModel.FocusedView;
			var key =
			new KeyState(
			(e.KeyboardDevice.Modifiers & ModifierKeys.Control) == ModifierKeys.Control,
			(e.KeyboardDevice.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt,
			(e.KeyboardDevice.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift,
			e.Key);

			if (!_viewModel.NavigationKeys.ContainsKey(key)) {
				return;
			}
			
			switch (_viewModel.NavigationKeys[key]) {
				// Left passes through only for an expanded item that has dependents, letting the
				// tree collapse it; a collapsed item or an expanded leaf is blocked.
				case AuditViewModelSC.NavigationKey.Left:
					{
						if (dependentsTree.SelectedItem == null) {
							e.Handled = true;
							break;
						}
						if ( ((TreeItemViewModel) dependentsTree.SelectedItem).IsExpanded == false
							|| (((TreeItemViewModel)dependentsTree.SelectedItem).Dependents.Count == 0 && ((TreeItemViewModel) dependentsTree.SelectedItem).IsExpanded == true)) {
							e.Handled = true;
						}
						if (((TreeItemViewModel) dependentsTree.SelectedItem).IsExpanded == false) {
							e.Handled = true;							
							break;
						}
						break;
					}

				// Up is blocked with no selection or when the selection is the first top-level
				// item.
				case AuditViewModelSC.NavigationKey.Up:
					{
						if (dependentsTree.SelectedItem == null) {
							e.Handled = true;
							break;
						}
						if (dependentsTree.Items[0] == dependentsTree.SelectedItem) {
							e.Handled = true;
							break;
						}
						break;
					}
				// Right is blocked with no selection or on an item that is already expanded.
				case AuditViewModelSC.NavigationKey.Right:
					{

						if (dependentsTree.SelectedItem == null) {
							e.Handled = true;
							break;
						}
						if (((TreeItemViewModel) dependentsTree.SelectedItem).IsExpanded == true) {
							e.Handled = true;
							break;
						}			
						break;
					}
				case AuditViewModelSC.NavigationKey.Down:
					{

						// Down is blocked on the last top-level item when it is a leaf or
						// collapsed.
						if (dependentsTree.SelectedItem != null) {
							if (dependentsTree.Items[dependentsTree.Items.Count-1] == dependentsTree.SelectedItem) {
								if (((TreeItemViewModel) dependentsTree.SelectedItem).Dependents.Count == 0 || ((TreeItemViewModel) dependentsTree.SelectedItem).IsExpanded == false) {
									e.Handled = true;
								}
							}

							//in this case we move up a step and see if we are at the last node. this is the branching bug.
							if (((TreeItemViewModel) dependentsTree.SelectedItem).Parent != null) {
								// For a leaf or collapsed item that is its parent's last child,
								// the walk climbs while each ancestor is its own parent's last
								// child. With top item R holding A and B, and B holding B1 and B2,
								// a selected collapsed B2 climbs through B to R, whose Parent is
								// null, so Down is blocked; a selected last child of A stops at A
								// because A is not R's last child, and Down passes.
								if (((TreeItemViewModel) dependentsTree.SelectedItem).Parent.Dependents[((TreeItemViewModel) dependentsTree.SelectedItem).Parent.Dependents.Count-1] == dependentsTree.SelectedItem) {
									if (((TreeItemViewModel) dependentsTree.SelectedItem).Dependents.Count == 0 || ((TreeItemViewModel) dependentsTree.SelectedItem).IsExpanded == false) {
										
										//walk up the tree until we find a node that is not last child...
										var p = ((TreeItemViewModel) dependentsTree.SelectedItem).Parent;
										for (; p.Parent != null; p = p.Parent) {
											if (p.Parent.Dependents[p.Parent.Dependents.Count-1] != p) {
												break;
											}
										}
										
										//we are at the last node...
										if (p.Parent == null) {
											e.Handled = true;
										}
									}
								}
							}
						}	
						break;
					}
			}
		}

		/// <summary>
		/// Acts only while IsInprocVisible is true, the key is in NavigationKeys and focus is
		/// inside a FormulaTokenView; from there e.Handled is set, so mapped keys never reach the
		/// focused element.
		/// </summary>
		private void PrecedentsKeyDown(KeyEventArgs e)
		{
			_eventService.PublishEvent("UnsetExcelNavigationMode", "ExcelComponent", "UnsetExcelNavigationMode");

			if (!IsInprocVisible) {
				return;
			}

			var key = new KeyState(
				(e.KeyboardDevice.Modifiers & ModifierKeys.Control) == ModifierKeys.Control,
				(e.KeyboardDevice.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt,
				(e.KeyboardDevice.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift,
				e.Key);

			if (!_viewModel.NavigationKeys.ContainsKey(key)) {
				return;
			}

			var tokenView = (Keyboard.FocusedElement as FrameworkElement ?? ViewModel.FocusedView).GetVisualOrLogicalParent<FormulaTokenView>();
			if( tokenView == null ) {
				return;
			}
			
			var currentToken = (FormulaToken)tokenView.DataContext;
			var ownerFormula = currentToken.OwnerFormula;

			int curTokenIndex = ownerFormula.Tokens.IndexOf(currentToken);

			FormulaToken newToken = null;

			e.Handled = true;

			switch (_viewModel.NavigationKeys[key]) {
				// Prev and Next move focus out of the formula to the showValues box or the detail
				// expander and leave newToken null, so token HasFocus flags stay as they are.
				case AuditViewModelSC.NavigationKey.Prev:
					showValues.Focus(); 
					Keyboard.Focus(showValues);
					break;
				case AuditViewModelSC.NavigationKey.Next:
					if (_expanderToggleButton != null) {
						_expanderToggleButton.Focus();
						Keyboard.Focus(_expanderToggleButton);
					} else {
						detailDualHeaderExpander.Focus();
						Keyboard.Focus(detailDualHeaderExpander);
					}
					e.Handled = true;
					break;

				case AuditViewModelSC.NavigationKey.Left:
					// Left moves only when GetPreviousFormulaToken for the index before the
					// current one differs from its result for -1; Up takes the -1 result directly.
					if (ownerFormula.GetPreviousFormulaToken(curTokenIndex-1) != ownerFormula.GetPreviousFormulaToken(-1))
					{
						newToken = ownerFormula.GetPreviousFormulaToken(curTokenIndex-1);
						if( PreferencesManager.Instance.Preferences.SmartTracePreferences.AutoSelects &&  newToken != null )
						{
							newToken.SelectCommand.Execute( null );
						}
					}
					break;

				case AuditViewModelSC.NavigationKey.Up:
					newToken = ownerFormula.GetPreviousFormulaToken(-1);
					if( PreferencesManager.Instance.Preferences.SmartTracePreferences.AutoSelects &&  newToken != null )
					{
						newToken.SelectCommand.Execute( null );
					}
					break;

				case AuditViewModelSC.NavigationKey.Right:
					// Right mirrors Left: it moves only when GetNextFormulaToken for the index
					// after the current one differs from its result for Tokens.Count, which is
					// what Down takes directly.
					if (ownerFormula.GetNextFormulaToken(curTokenIndex + 1) != ownerFormula.GetNextFormulaToken(ownerFormula.Tokens.Count)) {
						newToken = ownerFormula.GetNextFormulaToken(curTokenIndex + 1);
						if (PreferencesManager.Instance.Preferences.SmartTracePreferences.AutoSelects && newToken != null) {
							newToken.SelectCommand.Execute(null);
						}
					}
					break;

				case AuditViewModelSC.NavigationKey.Down:
					newToken = ownerFormula.GetNextFormulaToken(ownerFormula.Tokens.Count);
					if( PreferencesManager.Instance.Preferences.SmartTracePreferences.AutoSelects &&  newToken != null )
					{
						newToken.SelectCommand.Execute( null );
					}
					break;
			}

			// Focus marking moves only when a new token was found; the selection command runs
			// separately and only with AutoSelects on.
			if(newToken!=null)
			{
				currentToken.HasFocus = false;
				newToken.HasFocus = true;
			}
		}
		#endregion


		#region properties

		public AuditViewModelSC ViewModel {
			get
			{
				return _viewModel;
			}
			// Only the first non-null assignment takes effect, so the SelectedFormula handler is
			// attached once: it flags a new formula and recomputes the scroll.
			private set
			{
				if (_viewModel != null || value == null) {
					return;
				}
				_viewModel = value;
				_viewModel.SelectedFormula += (s, e) =>
					{	_selectedNewFormula = true;										
						AdjustScroll();
					};
			}
		}
		#endregion

		#region private methods
		/// <summary>
		/// Works out which intermediate cells fit in the viewport at the given offset, moves the
		/// offset to the top of the first fully visible cell, pulls it back if the viewport would
		/// run past the content, publishes the visible range through UpdateFormulas and returns the
		/// corrected offset.
		/// </summary>
		private double AdjustIntermediateScroll(double verticalOffset)
		{
			int startVisibleCellIndex = 0;
			int endVisibleCellIndex = 0;
			double cumulativeHeight = 0;
			bool foundStartCell = false;
			double delta = 0;
			double relayoutHeight = 0; // decrease height by that amount to get things to align well

			double height;

			//finding start and end cells  visible, also clipping cell.
			for (int i = 0; i < _intermediateCellsPanel.Children.Count; i++) {
				height = ((FrameworkElement)_intermediateCellsPanel.Children[i]).ActualHeight;

				if (cumulativeHeight + height > verticalOffset + intermediateScrollViewer.ActualHeight) {
					relayoutHeight = height; // let's take this one away..
					break;
				}

				if (!foundStartCell) {
					if (cumulativeHeight >= verticalOffset) {
						startVisibleCellIndex = i;

						foundStartCell = true;
						delta = cumulativeHeight - verticalOffset;
					}
				}

				cumulativeHeight += height;
				endVisibleCellIndex = i;
			}
			// If no cell top reached the offset, the start becomes the last cell that fitted, or
			// the next one when a cell was cut off, and delta is set only when a cell was cut off
			// and the fitted height passes the offset.
			if (!foundStartCell) {
				if (relayoutHeight > 0 && endVisibleCellIndex < _intermediateCellsPanel.Children.Count -1 ) {
					endVisibleCellIndex ++;
 				}
				startVisibleCellIndex = endVisibleCellIndex;

				foundStartCell = true;

				if (cumulativeHeight > verticalOffset && relayoutHeight > 0) {
					delta = cumulativeHeight - verticalOffset;
				}
			}

			verticalOffset += delta;

			double bottomOverscan = 0;
			// The loop body runs once at most. Continuing the example, offset 80 plus viewport 100
			// is 180; with an ExtentHeight of 160 the overscan is 20 and the offset falls back to
			// 60.
			for(;;) {
				if (intermediateScrollViewer.ActualHeight + verticalOffset <= intermediateScrollViewer.ExtentHeight) {
					break;
				}

				bottomOverscan = intermediateScrollViewer.ActualHeight + verticalOffset - intermediateScrollViewer.ExtentHeight;
				verticalOffset -= bottomOverscan;
				break;
			}			

			
			// Adds cells that now fit after the pullback: in the example 120 + 40 <= 60 + 100, so
			// cell 3 joins and end becomes 3, leaving range 2 to 3.
			while (endVisibleCellIndex < _intermediateCellsPanel.Children.Count -1 &&
				cumulativeHeight + relayoutHeight <= verticalOffset + intermediateScrollViewer.ActualHeight) {
					cumulativeHeight += relayoutHeight;
					relayoutHeight = ((FrameworkElement)_intermediateCellsPanel.Children[++endVisibleCellIndex]).ActualHeight;
			}

			UpdateFormulas(ViewModel, startVisibleCellIndex, endVisibleCellIndex, _eventService);

			// Shifts content by the overscan through a negative top and equal bottom padding; with
			// no overscan both are zero, which clears earlier padding.
			intermediateScrollViewer.Padding = new Thickness(0, -1 * bottomOverscan, 0, bottomOverscan);
			
			return verticalOffset;
		}

		/// <summary>
		/// Rebuilds both trace lists and the flags of every intermediate cell. Cells before the
		/// start index get opacity 0. Cell 0 and any cell before the start go to PreTraceCells, and
		/// cells past end+1 go to PostTraceCells. With six cells, start 2 and end 3, pre holds 0
		/// and 1, post holds 5, and cell 4 is in neither list. Cell 0 goes to PreTraceCells even
		/// when the start is 0.
		/// </summary>
		private static void UpdateFormulas(AuditViewModelSC viewModel, int startVisibleCellIndex, int endVisibleCellIndex, IEventService eventService)
		{
			viewModel.PreTraceCells.Clear();
			viewModel.PostTraceCells.Clear();

			Formula formula;
			for (int i = 0; i < viewModel.IntermediateCells.Count; i++) {
				formula = viewModel.IntermediateCells[i];
				formula.IsStartTrace = false;
				formula.IsEndTrace = false;
				// IsActive and IsStart use reference equality with the view model's CurrentCell
				// and StartCell.
				formula.IsActive = (formula == viewModel.CurrentCell);
				formula.IsStart = (formula == viewModel.StartCell);
				formula.Opacity = i >= startVisibleCellIndex ? 1 : 0;

				if (i == 0 || i < startVisibleCellIndex) {
					viewModel.PreTraceCells.Add(formula);
				} else if (i > endVisibleCellIndex + 1) {
					viewModel.PostTraceCells.Add(formula);
				}
			}
			// The last pre-trace cell and the first post-trace cell carry the end and start
			// markers of the trace boundaries.
			if (viewModel.PreTraceCells.Count > 0) {
				viewModel.PreTraceCells[viewModel.PreTraceCells.Count - 1].IsEndTrace = true;
			}
			if (viewModel.PostTraceCells.Count > 0) {
				viewModel.PostTraceCells[0].IsStartTrace = true;
			}

			eventService.PublishEvent("SheetActivateEventOn", "ExcelComponent", "SheetActivateEventOn");			
			eventService.PublishEvent("CellActivateEventOn", "ExcelComponent", "CellActivateEventOn");						
			eventService.PublishEvent("IgnoreCellChangeEventEnd", "ExcelComponent", "CellActivateEventOn");
		}
		#endregion
		
		/// <summary>
		/// Any key clears the current cell's name error; Return also pushes the TextBox text to its
		/// binding source at once. Return is not marked handled here.
		/// </summary>
		private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			_eventService.PublishEvent("UnsetExcelNavigationMode", "ExcelComponent", "UnsetExcelNavigationMode");

			if (ViewModel != null && ViewModel.CurrentCell != null) {
				ViewModel.CurrentCell.NameErrorString = null;
			}

			if (e.Key != Key.Return) {
				return; // let the internal Binding do the job
			}

			var binding = ((FrameworkElement)sender).GetBindingExpression(TextBox.TextProperty);
			if (binding == null) {
				return;
			}
			binding.UpdateSource();
		}


		#region Focus
		public ISyncContext SyncContext {get; private set;}
		#endregion
		#region public methods

		/// <summary>
		/// Only the first call gets past the flag, and it just suppresses finalization; the
		/// ExcelComponent is released in OnFinalize.
		/// </summary>
		public void Dispose()
		{
			if (_disposedFlag.Set()) {
				return;
			}

			GC.SuppressFinalize(this);
		}
		#endregion
		
		#region event handlers

		/// <summary>
		/// Only the first added item is used; the cast throws if it is not a CellViewModel.
		/// </summary>
		private void HistoryListSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (e.AddedItems.Count <= 0) {
				return;
			}

			var viewModel = DataContext as AuditViewModelSC;
			if (viewModel != null) {
				viewModel.NavigateFromHistory((CellViewModel)e.AddedItems[0]);
			}
		}

		private void DependentCellsControlSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (e.AddedItems.Count <= 0) {
				return;
			}

			var viewModel = DataContext as AuditViewModelSC;
			if (viewModel != null) {
				viewModel.NavigateFromDependents((CellViewModel)e.AddedItems[0]);
			}
		}

		/// <summary>
		/// Handling the button-down stops tokens from taking the press, such as focus or selection;
		/// navigation happens on button-up.
		/// </summary>
		private void TokenPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			_eventService.PublishEvent("UnsetExcelNavigationMode", "ExcelComponent", "UnsetExcelNavigationMode");

			e.Handled = true;
		}
		
		/// <summary>
		/// Parses the clicked token's text into an address relative to its parent cell, opening a
		/// referenced workbook first when AutoOpenWorkbooks is on, whose returned text is then
		/// parsed. In smart-client mode annotations update before navigation, otherwise after. A
		/// null address skips navigation but still publishes the smart-client events.
		/// </summary>
		private void TokenPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			_eventService.PublishEvent("UnsetExcelNavigationMode", "ExcelComponent", "UnsetExcelNavigationMode");

			var viewModel = DataContext as AuditViewModelSC;
			if (viewModel == null) {
				return;
			}

			var token = ((FrameworkElement)sender).DataContext as FormulaTokenViewModel;
			if (token == null) {
				return; // click occurred on a empty formula
			}
			e.Handled = true;
			string tokenText = token.TokenModel.TokenText;
			if (PreferencesManager.Instance.Preferences.SmartTracePreferences.AutoOpenWorkbooks) {
				tokenText = _viewModel.ExcelComponent.TestForWorkbookRangeAndOpen(token.TokenModel.TokenText);
			}

			var address = FormulaParser.GetAddress(tokenText, token.Parent.XlAddress, _viewModel.ExcelComponent);
			if (address != null) {
                if (_isSmartClient) { UpdateDependentsAnnotations(address); }
				viewModel.NavigateToCell(address);
                if (!_isSmartClient) { UpdateDependentsAnnotations(address); }
            }
			if (_isSmartClient) {
				_eventService.PublishEvent("MouseOrKeyboardUp", "ExcelComponent", "MouseOrKeyboardUp");
				_eventService.PublishEvent("IgnoreNextCellChangeEvent", "ExcelComponent", "IgnoreNextCellChangeEvent");
			}
		}

		private void TokenPreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
		{
		}
		
		/// <summary>
		/// Flips the root cell's expansion in the dependents view model; Hyperlink_RequestNavigate
		/// routes here too.
		/// </summary>
		private void ClickToExpand_Click(object sender, RoutedEventArgs e)
		{
			_eventService.PublishEvent("UnsetExcelNavigationMode", "ExcelComponent", "UnsetExcelNavigationMode");
			var viewModel = DataContext as AuditViewModelSC;
			if (viewModel == null) {
				return;
			}

			var cellControl = viewModel.CellDependentsViewModel;
			if (cellControl == null) {
				return;
			}

			e.Handled = true;
			cellControl.RootCell.IsExpanded = !cellControl.RootCell.IsExpanded;
		}

		private void FormulaTraceView_OnNavigate(object sender, ExcelNavigationEventArgs e)
		{
			UpdateDependentsAnnotations (e.Address);
		}
		
		private void	LessDepthButtonClick(object sender, RoutedEventArgs e)
		{
			_eventService.PublishEvent("UnsetExcelNavigationMode", "ExcelComponent", "UnsetExcelNavigationMode");
			try {
				var viewModel = DataContext as AuditViewModelSC;
				if (viewModel == null) {
					return;
				}

				var cellControl = viewModel.CellDependentsViewModel;
				if (cellControl == null) {
					return;
				}
				// Depth is lowered only while above 1, and MoreDepthButtonClick raises it only
				// while below 9, keeping it in 1..9: at 9 More does nothing, and at 1 Less does
				// nothing. Errors are swallowed.
				if (cellControl.Depth > 1 ) {
					cellControl.Depth --;
				}
			} catch (Exception) {
			}
		}

		private void	MoreDepthButtonClick(object sender, RoutedEventArgs e)
		{
			try {
				var viewModel = DataContext as AuditViewModelSC;
				if (viewModel == null) {
					return;
				}

				var cellControl = viewModel.CellDependentsViewModel;
				if (cellControl == null) {
					return;
				}
				if (cellControl.Depth < 9 ) {
					cellControl.Depth ++;
				}
			} catch (Exception) {
			}
		}	

		/// <summary>
		/// The element ApplyKeyboardFocus targets: the dependents tree in that mode, else the
		/// showValues box.
		/// </summary>
		public FrameworkElement FocusedElement {
			get
			{
				if (_viewModel.AuditMode == AuditMode.DependentsTree) {
					return dependentsTree;
				}

				return showValues;
			}
		}
		#region FocusTracking	
		private bool childFocused;
		/// <summary>
		/// childFocused is shared by both sweeps and cleared when a search starts. Once it is true
		/// every further call returns at once. Hyperlinks inside a TextBlock are only reached
		/// through the logical tree.
		/// </summary>
		private bool VisualTreeFocusSweep(DependencyObject myVisual) {
			if (childFocused) {
				return true;
			}

			int myCount = VisualTreeHelper.GetChildrenCount(myVisual);
			for (int i = 0; i < myCount; i++) {
				DependencyObject myChild = VisualTreeHelper.GetChild(myVisual, i);

				if (myChild is UIElement && ((UIElement)myChild).IsKeyboardFocused) {
					childFocused = true;
					return childFocused;
				}

				// A TextBlock gets the logical sweep for hyperlinks and then the visual sweep as
				// well.
				if (myChild is TextBlock) { //visual tree traversal stops at textblocks so we need to drop to logical tree..
					LogicalTreeFocusSweep(myChild);
				}
				VisualTreeFocusSweep(myChild);
			}
			return childFocused;
		}

		private bool LogicalTreeFocusSweep(DependencyObject myLogical) {
			if (childFocused) {
				return true;
			}

			foreach (object myChild in LogicalTreeHelper.GetChildren(myLogical)) {
				if (myChild is Hyperlink && ((Hyperlink)myChild).IsKeyboardFocused) {
					childFocused = true;
					return childFocused;
				}

				if (myChild is DependencyObject) {
					LogicalTreeFocusSweep((DependencyObject)myChild);
				}
			}
			return childFocused;
		}

		/// <summary>
		/// Resets the shared flag before the sweep, so each call reports only the current focus
		/// inside the given subtree.
		/// </summary>
		private bool IsAnyVisualDependentFocused(DependencyObject myDependencyObject)
		{
			childFocused = false;
			childFocused = VisualTreeFocusSweep(myDependencyObject);
			return childFocused;
		}


		/// <summary>
		/// Reports the focus flag that matches the current mode.
		/// </summary>
		public bool IsFocused {
			get
			{
				if (_viewModel.AuditMode == AuditMode.Precedents) {
					return _precedentsHasFocus;
				}
				
				return _dependentsTreeHasFocus;
			}
		}

		/// <summary>
		/// Invoke at Background priority blocks until work of higher priority, such as layout from
		/// a mode change, is done. Focusable is forced true first, because Focus returns false for
		/// a non-focusable element.
		/// </summary>
		public void ApplyKeyboardFocus()
		{
			Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
				{
					FocusedElement.Focusable = true;
					FocusedElement.Focus();
					Keyboard.Focus(FocusedElement);
				}));
		}

		/// <summary>
		/// Called when the host shows the pane: records the feature use, syncs SelectedAuditMode
		/// with AuditMode, publishes "Show" and allows ToggleSmartTrace and precedents navigation
		/// through IsInprocVisible.
		/// </summary>
		public void Shown()
		{
            ToolMetering.MeterPowerToolsFeature("Talrotro Smart Trace");
			ViewModel.SelectedAuditMode = ViewModel.AuditMode;
			_eventService.PublishEvent("Show", "ExcelComponent", "Show");		
			IsInprocVisible = true;				
        }

		/// <summary>
		/// Clearing the flag makes ToggleSmartTrace and PrecedentsKeyDown return without acting
		/// until the pane is shown again.
		/// </summary>
		public void Hidden()
		{
			_eventService.PublishEvent("CellActivateEventOff", "ExcelComponent", "CellActivateEventOn");
			_eventService.PublishEvent("SheetActivateEventOff", "ExcelComponent", "SheetActivateEventOn");

			IsInprocVisible = false;				
		}
		public bool IsInprocVisible {get; set;}
		#endregion


		private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			ClickToExpand_Click(sender, e);
		}

		/// <summary>
		/// Selected bubbles from the TreeViewItem that was selected, so OriginalSource is that
		/// item; it is kept in Tag for the mouse-up handler.
		/// </summary>
		private void dependentsTree_Selected(object sender, RoutedEventArgs e)
		{
			var tree = sender as TreeView;
			if (tree != null)
			{
				tree.Tag = e.OriginalSource;
			}
		}
		
		/// <summary>
		/// Uses the item stored by the Selected handler and passes true, so a click navigates
		/// whatever AutoSelects says; a missing or non-item Tag does nothing.
		/// </summary>
		private void dependentsTree_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			_eventService.PublishEvent("UnsetExcelNavigationMode", "ExcelComponent", "UnsetExcelNavigationMode");
			
			var tree = sender as TreeView;

			if (tree != null)
			{
				_eventService.PublishEvent("IgnoreCellChangeEventBegin", "ExcelComponent", "IgnoreCellChangeEventEnd");
				DependentsItemSelection(tree.Tag as TreeViewItem, true);
			}
		}

		private void dependentsTree_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			_dependentsTreeHasFocus = true;
		}

		private void dependentsTree_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			_dependentsTreeHasFocus = false;
		}

		private void showValues_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			_precedentsHasFocus = true;
		}

		/// <summary>
		/// Precedents focus counts as kept when keyboard focus is still anywhere under gridParent,
		/// including hyperlinks that only the logical sweep reaches.
		/// </summary>
		private void showValues_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			if (IsAnyVisualDependentFocused(gridParent)) {
				_precedentsHasFocus = true;
			} else {
				_precedentsHasFocus = false;
			}
		}

		private void ToggleButton_Checked(object sender, RoutedEventArgs e)
		{
			var toggleButton = sender as ToggleButton;
			if (toggleButton != null) {
				Keyboard.Focus(toggleButton);
			}
		}

		/// <summary>
		/// Unchecking any toggle button clears keyboard focus entirely instead of moving it.
		/// </summary>
		private void ToggleButton_Unchecked(object sender, RoutedEventArgs e)
		{
			if (sender is ToggleButton) {
				Keyboard.Focus(null);
			}
		}

		/// <summary>
		/// Only a click on the other mode's button acts; the button's Content string decides the
		/// target. Out of process the mode switches in place, otherwise a named macro is run after
		/// the feature is recorded. The metering tail is sent either way.
		/// </summary>
		private void ToggleButton_Click(object sender, RoutedEventArgs e)
		{
			_eventService.PublishEvent("UnsetExcelNavigationMode", "ExcelComponent", "UnsetExcelNavigationMode");
			var toggleButton = sender as ToggleButton;
			if (toggleButton != null) {
				Dispatcher.Invoke(new Action(() => {
					if (_isDependentsView == false) {
						if ((string)toggleButton.Content == "Dependents") {
							_isDependentsView = true;
							if (ViewModel.RunningOutOfProcess) {
								ViewModel.AuditMode = AuditMode.DependentsTree;	
								ViewModel.SelectedAuditMode = ViewModel.AuditMode;				
								_eventService.PublishEvent("Show", "ExcelComponent", "Show");						
								Focus();
								ApplyKeyboardFocus();
							} else {
                                ToolMetering.MeterPowerToolsFeature("Talrotro Smart Trace");
                                _viewModel.ExcelComponent.RunMacro("OnSmartTraceDependents");
							}
                            MeteringUtil.SendMeteringTail(MeteringUtil.MeteringAction.Dependents);
                        }
					} else {
						if ((string)toggleButton.Content == "Precedents") {
							_isDependentsView = false;	
							if (ViewModel.RunningOutOfProcess) {
								ViewModel.AuditMode = AuditMode.Precedents;	
								ViewModel.SelectedAuditMode = ViewModel.AuditMode;				
								_eventService.PublishEvent("Show", "ExcelComponent", "Show");						
								Focus();
								ApplyKeyboardFocus();							
								} else {
                                ToolMetering.MeterPowerToolsFeature("Talrotro Smart Trace");
                                _viewModel.ExcelComponent.RunMacro("OnSmartTrace");
							}
                            MeteringUtil.SendMeteringTail(MeteringUtil.MeteringAction.Precendents);
						}
					}
					return;
				}));
			}
		}

		/// <summary>
		/// Expanded, tab moves within the details (Local) and the name box takes focus; collapsed,
		/// the area is one tab stop again (Once) and focus returns to the precedents toggle.
		/// </summary>
		private void detailDualHeaderExpander_Expanded(object sender, RoutedEventArgs e)
		{
			var dependencyObject = sender as DependencyObject;
			if (dependencyObject != null) {
				KeyboardNavigation.SetTabNavigation(dependencyObject, KeyboardNavigationMode.Local);
				if (textBoxName != null) {
					textBoxName.Focus();
				}
			}
		}

		private void detailDualHeaderExpander_Collapsed(object sender, RoutedEventArgs e)
		{
			var dependencyObject = sender as DependencyObject;
			if (dependencyObject != null) {
				KeyboardNavigation.SetTabNavigation(dependencyObject, KeyboardNavigationMode.Once);
				if (toggleButtonPrecedents != null) {
					toggleButtonPrecedents.Focus();
				}
			}
		}

		/// <summary>
		/// Fills the name and comment boxes from the component for the address, builds a Formula
		/// for it for the label, and makes it CurrentCell, which UpdateFormulas compares against
		/// for IsActive.
		/// </summary>
		private void UpdateDependentsAnnotations(ExcelAddress excelAddress)
		{
			textBoxName.Text = _viewModel.ExcelComponent.GetCellName(excelAddress);
			textBoxComment.Text = _viewModel.ExcelComponent.GetCellComment2(excelAddress);
			var annotationCell = new Formula (ViewModel, excelAddress, null);
			labelAnnotations.Content = annotationCell.FullName;
			_viewModel.CurrentCell = annotationCell;
			_eventService.PublishEvent("IgnoreCellChangeEventEnd", "ExcelComponent", "IgnoreCellChangeEventEnd");	
		}

		#endregion

		#region IMessageService Implementation
		/// <summary>
		/// Always agrees to close.
		/// </summary>
		public bool OnApplicationCloseRequested(object requestCorrelator, IDictionary<string, string> args) {
			return true;
		}

		public void OnRemoteCloseRequested(object requestCorrelator, IDictionary<string, string> args) { }
		#endregion

		#region IUserInterfaceHost Implementation
		
		/// <summary>
		/// Repeats the constructor setup when it did not finish, then focuses this control
		/// synchronously, stamps the activation time that the mode keys debounce against, and
		/// replies to the requester with status true.
		/// </summary>
		public void OnActivateRequested(object requestCorrelator, IDictionary<string, string> args) {
			if (!_isViewModelInit) {
				_eventService = new EventService();
				SyncContext = new SyncContext();
				SyncContext.Run(false);
				DataContext = ViewModel = new AuditViewModelSC(SyncContext, _eventService, _smartClientHostAdapter.OfficeApplicationMoniker, AuditMode.Precedents, _smartClientHostAdapter);

				Initialize();
				_isViewModelInit = true;
			}
			Dispatcher.Invoke(() =>
				{
					Keyboard.ClearFocus();
					Focus();
				});

			formJustOpenedAt = DateTime.Now;
			_smartClientHostAdapter.SendResponseMessage(requestCorrelator, new Dictionary<string, string> { { "status", "true" } } );
		}

		#endregion
		public void OnDeactivateRequested(IDictionary<string, string> args) {
			Keyboard.ClearFocus();
		}

		public void OnDisplayHelp(IDictionary<string, string> args) { }

		/// <summary>
		/// Unsubscribes workbook events before disposing the component, and does neither when the
		/// view model or component is null.
		/// </summary>
		public void OnFinalize(IDictionary<string, string> args) {
			if (_viewModel != null && _viewModel.ExcelComponent != null) {
				_viewModel.ExcelComponent.DesubscribeExcelWorkbookEvents();
				_viewModel.ExcelComponent.Dispose();
			}
		}

		/// <summary>
		/// Records feature use when the host initializes the control.
		/// </summary>
		public void OnInitialize(IDictionary<string, string> args) {
            ToolMetering.MeterPowerToolsFeature("Talrotro Smart Trace");
        }

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{

		}
	}
}
