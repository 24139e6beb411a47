/*
 * Duplicates chosen sheets of the active Revit document, with optional copies of their views,
 * legends, schedules, text notes and generic annotations, and reports counts and warnings. Execute
 * checks plugin access and the active document, then builds a folder tree of all sheets that
 * follows the project browser's current grouping and sort order. A WPF dialog shows that tree,
 * with the sheets already selected in Revit ticked, and turns the user's choices into an immutable
 * request. SheetCopyEngine then runs inside one manual transaction, fills a result object with
 * counters and warnings, and that object becomes the final message. Most per-element failures are
 * caught and turned into warnings, so a copy can commit with only some of its content placed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using KPTools.RevitCommon;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Result = Autodesk.Revit.UI.Result;
using Grid = System.Windows.Controls.Grid;
using TextBox = System.Windows.Controls.TextBox;

namespace CopySheets
{
    /// <summary>
    /// Manual mode lets Execute open, commit or roll back its own Transaction around the whole copy
    /// run.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CopySheetsCommand : IExternalCommand
    {
        /// <summary>
        /// Upper bound the dialog enforces on copies per selected sheet. With 3 sheets selected and
        /// 100 copies, the engine creates up to 300 sheets in one transaction.
        /// </summary>
        private const int MaxCopyCount = 100;

        /// <summary>
        /// Runs the whole command: access check, document and sheet checks, the modal dialog, then
        /// the copy inside a single transaction. Every early exit returns Cancelled. Only an
        /// exception that escapes the engine returns Failed, and message then holds the full
        /// exception text.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            string windowTitle = KPTools.RevitCommon.PluginVersionInfo.FormatWindowTitle("Копировать листы", typeof(CopySheetsCommand).Assembly);
            // The access check runs before any document work. If it refuses, its own message is
            // shown and also returned through message, and nothing else happens.
            if (!KPTools.Abstractions.KPToolsRuntime.TryRequirePluginAccess(typeof(CopySheetsCommand).Assembly, "copy-sheets", out _, out string accessMessage))
            {
                message = accessMessage;
                TaskDialog.Show(windowTitle, accessMessage);
                return Result.Cancelled;
            }

            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            // ActiveUIDocument can be null when no document is open. The null-conditional routes
            // that case to the cancel branch below instead of throwing.
            Document doc = uidoc?.Document;
            if (doc == null)
            {
                message = "Активный документ Revit не найден.";
                TaskDialog.Show(windowTitle, message);
                return Result.Cancelled;
            }

            // The tree is built before the dialog opens because the dialog needs it to draw.
            // TotalSheetCount sums sheets at every depth, so zero means the document has no sheets
            // at all, not merely an empty top level.
            SheetBrowserNode browserTree = SheetBrowserBuilder.Build(doc);
            if (browserTree.TotalSheetCount == 0)
            {
                message = "В активном документе нет листов.";
                TaskDialog.Show(windowTitle, message);
                return Result.Cancelled;
            }

            // Sheets already selected in Revit become pre-ticked boxes. Non-sheet elements in the
            // selection are ignored.
            HashSet<long> initiallySelectedSheetKeys = GetSelectedSheetKeys(uidoc);
            var window = new CopySheetsWindow(windowTitle, browserTree, initiallySelectedSheetKeys);
            // Setting the Revit main window as owner keeps the modal dialog in front of Revit and
            // ties its lifetime to it.
            new WindowInteropHelper(window).Owner = commandData.Application.MainWindowHandle;

            bool? dialogResult = window.ShowDialog();
            // ShowDialog returns null or false when the window is closed or cancelled. Only the
            // Copy button sets true, and it does so after building Request.
            if (dialogResult != true)
            {
                return Result.Cancelled;
            }

            CopySheetsRequest request = window.Request;
            // The dialog refuses to close with true unless at least one sheet is ticked, so this
            // check guards only against a missing request.
            if (request == null || request.SelectedSheetIds.Count == 0)
            {
                return Result.Cancelled;
            }

            // All sheets of all copy rounds are created in this one transaction, so the whole run
            // is a single undo step. An exception that escapes the engine rolls back every sheet
            // created so far.
            var trans = new Transaction(doc, "KPTools: копировать листы");
            try
            {
                trans.Start();
                // The engine catches most per-sheet, per-view and per-annotation failures and
                // records them as warnings. Those partial results are committed here.
                CopySheetsResult result = SheetCopyEngine.Copy(doc, request);
                trans.Commit();

                TaskDialog.Show(windowTitle, BuildResultMessage(result));
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Rollback is attempted only while the transaction is still open, because an
                // exception from Commit itself can leave it in another state.
                if (trans.HasStarted() && trans.GetStatus() == TransactionStatus.Started)
                {
                    trans.RollBack();
                }

                message = ex.ToString();
                TaskDialog.Show(windowTitle, "Не удалось скопировать листы.\n\n" + ex.Message);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Collects the numeric ids of the selected elements that are sheets. A null document gives
        /// an empty set, so the dialog then starts with nothing ticked.
        /// </summary>
        private static HashSet<long> GetSelectedSheetKeys(UIDocument uidoc)
        {
            var result = new HashSet<long>();
            if (uidoc == null)
            {
                return result;
            }

            Document doc = uidoc.Document;
            foreach (ElementId id in uidoc.Selection.GetElementIds())
            {
                if (doc.GetElement(id) is ViewSheet)
                {
                    // Keys are plain long values so they can be matched against
                    // SheetBrowserItem.IdKey without comparing ElementId objects.
                    result.Add(id.ValueToLong());
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the closing report: one line per counter, then at most 12 warnings. With 15
        /// warnings, 12 are listed and a last line reports the remaining 3.
        /// </summary>
        private static string BuildResultMessage(CopySheetsResult result)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Копирование завершено.");
            sb.AppendLine();
            sb.AppendLine("Листов создано: " + result.CreatedSheets);
            sb.AppendLine("Видов создано: " + result.CreatedViews);
            sb.AppendLine("Спецификаций повторно размещено: " + result.PlacedSchedules);
            sb.AppendLine("Легенд создано: " + result.CreatedLegends);
            sb.AppendLine("Размещений видов и спецификаций: " + result.CreatedPlacements);
            sb.AppendLine("Текстовых элементов скопировано: " + result.CopiedTextNotes);
            sb.AppendLine("Типовых аннотаций скопировано: " + result.CopiedGenericAnnotations);

            if (result.Warnings.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Предупреждения:");
                foreach (string warning in result.Warnings.Take(12))
                {
                    sb.AppendLine("- " + warning);
                }

                if (result.Warnings.Count > 12)
                {
                    sb.AppendLine("- ...и ещё " + (result.Warnings.Count - 12));
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Reads the flag by name through reflection. A missing property, a non-bool type or any
        /// exception all count as not a revision schedule, so such instances are copied like
        /// ordinary schedules.
        /// </summary>
        private static bool IsTitleblockRevisionSchedule(ScheduleSheetInstance scheduleInstance)
        {
            try
            {
                PropertyInfo property = typeof(ScheduleSheetInstance).GetProperty("IsTitleblockRevisionSchedule", BindingFlags.Instance | BindingFlags.Public);
                if (property != null && property.PropertyType == typeof(bool))
                {
                    return (bool)property.GetValue(scheduleInstance, null);
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Compares the element's category id with the built-in category's enum value, which is the
        /// numeric id Revit gives built-in categories. Elements without a category, and any
        /// exception, give false.
        /// </summary>
        private static bool IsCategory(Element element, BuiltInCategory builtInCategory)
        {
            try
            {
                return element?.Category != null && element.Category.Id.ValueToLong() == (long)builtInCategory;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Compares ids by numeric value. A null on either side counts as not equal, even when both
        /// are null.
        /// </summary>
        private static bool SameElementId(ElementId left, ElementId right)
        {
            if (left == null || right == null)
            {
                return false;
            }

            return left.ValueToLong() == right.ValueToLong();
        }

        /// <summary>
        /// A null id is treated the same as InvalidElementId.
        /// </summary>
        private static bool IsInvalidElementId(ElementId id)
        {
            return id == null || SameElementId(id, ElementId.InvalidElementId);
        }

        /// <summary>
        /// Used both for tree labels and for warnings. Blank numbers or names get placeholder text
        /// so the label never has an empty side around the dash.
        /// </summary>
        private static string FormatSheetTitle(ViewSheet sheet)
        {
            string number = string.IsNullOrWhiteSpace(sheet?.SheetNumber) ? "<без номера>" : sheet.SheetNumber;
            string name = string.IsNullOrWhiteSpace(sheet?.Name) ? "<без имени>" : sheet.Name;
            return number + " - " + name;
        }

        /// <summary>
        /// Reading Name is wrapped because a failing read must not break the warning being built
        /// around it. Any failure or blank name gives the placeholder.
        /// </summary>
        private static string GetSafeViewName(View view)
        {
            try
            {
                return string.IsNullOrWhiteSpace(view?.Name) ? "<без имени>" : view.Name;
            }
            catch
            {
                return "<без имени>";
            }
        }

        /// <summary>
        /// Splits copied content by kind so CopySheetsOptions.Includes can map each kind to one
        /// dialog checkbox. Legends are told apart from other views by their ViewType.
        /// </summary>
        private enum CopyContentKind
        {
            View,
            Schedule,
            Legend,
            Text,
            GenericAnnotation
        }

        /// <summary>
        /// The dialog is built in code, with no XAML. The left side holds the tree of sheet and
        /// group checkboxes. The right side holds the five content options and the copy count.
        /// Request stays null until Copy validates the input.
        /// </summary>
        private sealed class CopySheetsWindow : Window
        {
            private readonly TreeView _sheetsTreeView;
            private readonly TextBlock _selectedCountText;
            private readonly CheckBox _viewsCheckBox;
            private readonly CheckBox _schedulesCheckBox;
            private readonly CheckBox _legendsCheckBox;
            private readonly CheckBox _textCheckBox;
            private readonly CheckBox _genericAnnotationsCheckBox;
            private readonly TextBox _copyCountTextBox;
            /// <summary>
            /// Guard against re-entry. While it is set, programmatic changes to sheet boxes do not
            /// trigger a recount and group refresh for each box changed.
            /// </summary>
            private bool _updatingSelection;

            /// <summary>
            /// Flat list of every sheet checkbox in tree order. Select-all, the counter and the
            /// final selection use it, so none of them has to walk the tree.
            /// </summary>
            private readonly List<CheckBox> _sheetCheckBoxes = new List<CheckBox>();

            /// <summary>
            /// Builds the layout, fills the tree, then sets group header states and the counter
            /// once from the initial ticks. The option and count fields are readonly, so they must
            /// be assigned here.
            /// </summary>
            public CopySheetsWindow(string title, SheetBrowserNode root, ISet<long> initiallySelectedSheetKeys)
            {
                Title = title;
                Width = 860;
                Height = 620;
                MinWidth = 760;
                MinHeight = 520;
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                ResizeMode = ResizeMode.CanResize;
                Background = System.Windows.Media.Brushes.White;

                // A DockPanel fills the remaining space with its last child. The bottom buttons
                // are therefore added before the content grid so the grid takes what is left.
                var rootPanel = new DockPanel
                {
                    Margin = new Thickness(16)
                };

                StackPanel bottomButtons = CreateBottomButtons();
                DockPanel.SetDock(bottomButtons, Dock.Bottom);
                rootPanel.Children.Add(bottomButtons);

                // Three columns: the tree takes all spare width, a fixed 16-unit gap, then a fixed
                // 280-unit options panel.
                var content = new Grid();
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
                rootPanel.Children.Add(content);

                var left = new DockPanel();
                Grid.SetColumn(left, 0);
                content.Children.Add(left);

                var leftHeader = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
                DockPanel.SetDock(leftHeader, Dock.Top);
                left.Children.Add(leftHeader);

                leftHeader.Children.Add(new TextBlock
                {
                    Text = "Листы",
                    FontSize = 15,
                    FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center
                });

                var leftButtons = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right
                };
                DockPanel.SetDock(leftButtons, Dock.Right);
                leftHeader.Children.Add(leftButtons);

                var allButton = new Button { Content = "Все", Width = 72, Height = 26, Margin = new Thickness(8, 0, 6, 0) };
                allButton.Click += (sender, args) => SetAllSheetsChecked(true);
                leftButtons.Children.Add(allButton);

                var noneButton = new Button { Content = "Снять", Width = 72, Height = 26 };
                noneButton.Click += (sender, args) => SetAllSheetsChecked(false);
                leftButtons.Children.Add(noneButton);

                _selectedCountText = new TextBlock
                {
                    Margin = new Thickness(0, 0, 0, 8),
                    Foreground = System.Windows.Media.Brushes.DimGray
                };
                // Docked to the bottom before the tree is added, so the tree, as the last child,
                // fills the space between the header and the counter.
                DockPanel.SetDock(_selectedCountText, Dock.Bottom);
                left.Children.Add(_selectedCountText);

                _sheetsTreeView = new TreeView
                {
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(4),
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch
                };
                left.Children.Add(_sheetsTreeView);

                // A null preselection is replaced with an empty set so CreateSheetItem can call
                // Contains without a null check.
                PopulateSheetsTree(root, initiallySelectedSheetKeys ?? new HashSet<long>());

                var right = new StackPanel { Orientation = Orientation.Vertical };
                Grid.SetColumn(right, 2);
                content.Children.Add(right);

                right.Children.Add(new TextBlock
                {
                    Text = "Копировать с листами",
                    FontSize = 15,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 0, 0, 10)
                });

                _viewsCheckBox = CreateOptionCheckBox("Виды");
                _schedulesCheckBox = CreateOptionCheckBox("Спецификации");
                _legendsCheckBox = CreateOptionCheckBox("Легенды");
                _textCheckBox = CreateOptionCheckBox("Текст");
                _genericAnnotationsCheckBox = CreateOptionCheckBox("Типовые аннотации");

                right.Children.Add(_viewsCheckBox);
                right.Children.Add(_schedulesCheckBox);
                right.Children.Add(_legendsCheckBox);
                right.Children.Add(_textCheckBox);
                right.Children.Add(_genericAnnotationsCheckBox);

                right.Children.Add(new TextBlock
                {
                    Text = "Количество копий",
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 18, 0, 6)
                });

                _copyCountTextBox = new TextBox
                {
                    Text = "1",
                    Width = 84,
                    Height = 28,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    VerticalContentAlignment = VerticalAlignment.Center
                };
                // Blocks typed characters that are not digits. Pasting goes around this event,
                // which is why the paste handler below exists.
                _copyCountTextBox.PreviewTextInput += CopyCountTextBox_OnPreviewTextInput;
                DataObject.AddPastingHandler(_copyCountTextBox, CopyCountTextBox_OnPaste);
                right.Children.Add(_copyCountTextBox);

                right.Children.Add(new TextBlock
                {
                    Text = "Новые имена получат суффиксы «Копия 1», «Копия 2» и далее.",
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = System.Windows.Media.Brushes.DimGray,
                    Margin = new Thickness(0, 12, 0, 0)
                });

                Content = rootPanel;
                // The tree is filled before this point, so group headers can be derived from the
                // pre-ticked sheets and the counter shows the initial selection.
                UpdateAllGroupCheckStates();
                UpdateSelectedCount();
            }

            /// <summary>
            /// Set only by the Copy button after validation. It stays null if the dialog is
            /// cancelled or closed.
            /// </summary>
            public CopySheetsRequest Request { get; private set; }

            private StackPanel CreateBottomButtons()
            {
                var panel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    Margin = new Thickness(0, 12, 0, 0)
                };

                // IsDefault makes Enter trigger Copy, which runs the same validation as a mouse
                // click.
                var copyButton = new Button
                {
                    Content = "Копировать",
                    Width = 110,
                    Height = 28,
                    Margin = new Thickness(0, 0, 8, 0),
                    IsDefault = true
                };
                copyButton.Click += OkButton_OnClick;
                panel.Children.Add(copyButton);

                // IsCancel makes Escape and this button close the dialog with a false result
                // without touching Request.
                var cancelButton = new Button
                {
                    Content = "Отмена",
                    Width = 90,
                    Height = 28,
                    IsCancel = true
                };
                panel.Children.Add(cancelButton);

                return panel;
            }

            /// <summary>
            /// Top-level folders come first, then sheets that have no folder. Both lists are
            /// already sorted by SheetBrowserNode.Sort, so the tree follows the browser order.
            /// </summary>
            private void PopulateSheetsTree(SheetBrowserNode root, ISet<long> initiallySelectedSheetKeys)
            {
                _sheetsTreeView.Items.Clear();
                _sheetCheckBoxes.Clear();

                foreach (SheetBrowserNode child in root.Children)
                {
                    _sheetsTreeView.Items.Add(CreateGroupItem(child, initiallySelectedSheetKeys));
                }

                foreach (SheetBrowserItem sheet in root.Sheets)
                {
                    _sheetsTreeView.Items.Add(CreateSheetItem(sheet, initiallySelectedSheetKeys));
                }
            }

            /// <summary>
            /// Recursively builds a folder node whose header is a three-state checkbox. Child
            /// folders come before that folder's own sheets, and every node starts expanded.
            /// </summary>
            private TreeViewItem CreateGroupItem(SheetBrowserNode node, ISet<long> initiallySelectedSheetKeys)
            {
                var item = new TreeViewItem
                {
                    IsExpanded = true
                };

                var header = new CheckBox
                {
                    Content = EscapeAccessText(node.Name + " (" + node.TotalSheetCount + ")"),
                    IsThreeState = true,
                    Margin = new Thickness(0, 2, 0, 2),
                    Tag = item
                };
                header.Click += GroupCheckBox_OnClick;
                item.Header = header;

                foreach (SheetBrowserNode child in node.Children)
                {
                    item.Items.Add(CreateGroupItem(child, initiallySelectedSheetKeys));
                }

                foreach (SheetBrowserItem sheet in node.Sheets)
                {
                    item.Items.Add(CreateSheetItem(sheet, initiallySelectedSheetKeys));
                }

                return item;
            }

            private TreeViewItem CreateSheetItem(SheetBrowserItem sheet, ISet<long> initiallySelectedSheetKeys)
            {
                // Pre-ticks the sheet when its numeric id is in the Revit selection set. Every
                // sheet box is also registered in _sheetCheckBoxes.
                var checkBox = new CheckBox
                {
                    Content = EscapeAccessText(sheet.Title),
                    IsChecked = initiallySelectedSheetKeys.Contains(sheet.IdKey),
                    Margin = new Thickness(0, 2, 0, 2),
                    Tag = sheet
                };
                // Both the checked and unchecked transitions go to one handler, which recomputes
                // everything from current states rather than using the direction of the change.
                checkBox.Checked += SheetCheckBox_OnChecked;
                checkBox.Unchecked += SheetCheckBox_OnChecked;
                _sheetCheckBoxes.Add(checkBox);

                return new TreeViewItem
                {
                    Header = checkBox
                };
            }

            /// <summary>
            /// Every content option starts ticked, so by default a copy brings along all supported
            /// content.
            /// </summary>
            private static CheckBox CreateOptionCheckBox(string label)
            {
                return new CheckBox
                {
                    Content = label,
                    IsChecked = true,
                    Margin = new Thickness(0, 0, 0, 8)
                };
            }

            /// <summary>
            /// Validates the dialog and packs it into a request. On any validation failure a
            /// message is shown and the dialog stays open with Request unchanged.
            /// </summary>
            private void OkButton_OnClick(object sender, RoutedEventArgs e)
            {
                // Ids are taken in tree order from the flat list. Sheets therefore copy in the
                // order the browser shows, and this is also the order of the copies within each
                // round.
                List<ElementId> selectedIds = _sheetCheckBoxes
                    .Where(checkBox => checkBox.IsChecked == true)
                    .Select(checkBox => ((SheetBrowserItem)checkBox.Tag).SheetId)
                    .ToList();

                if (selectedIds.Count == 0)
                {
                    MessageBox.Show(this, "Выберите хотя бы один лист.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Empty text, overflowing digit runs and values outside 1..MaxCopyCount all fail
                // here. Leading zeros pass, for example "007" parses to 7.
                if (!int.TryParse(_copyCountTextBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int copyCount) || copyCount < 1 || copyCount > MaxCopyCount)
                {
                    MessageBox.Show(this, "Укажите количество копий от 1 до " + MaxCopyCount + ".", Title, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                Request = new CopySheetsRequest(
                    selectedIds,
                    new CopySheetsOptions(
                        _viewsCheckBox.IsChecked == true,
                        _schedulesCheckBox.IsChecked == true,
                        _legendsCheckBox.IsChecked == true,
                        _textCheckBox.IsChecked == true,
                        _genericAnnotationsCheckBox.IsChecked == true),
                    copyCount);
                // Setting DialogResult to true closes the modal window and makes ShowDialog return
                // true to Execute.
                DialogResult = true;
            }

            /// <summary>
            /// Cascades a group click down to every box beneath it. The new state is read after WPF
            /// toggles the box, and anything other than checked clears the branch, including the
            /// indeterminate state a three-state box can reach. Headers are then recomputed from
            /// the sheets.
            /// </summary>
            private void GroupCheckBox_OnClick(object sender, RoutedEventArgs e)
            {
                if (_updatingSelection)
                {
                    return;
                }

                var header = sender as CheckBox;
                var item = header?.Tag as TreeViewItem;
                if (item == null)
                {
                    return;
                }

                _updatingSelection = true;
                // The guard is held while the branch is rewritten, so each sheet box changed here
                // does not trigger a full refresh of its own.
                SetChildrenChecked(item, header.IsChecked == true);
                _updatingSelection = false;
                UpdateAllGroupCheckStates();
                UpdateSelectedCount();
            }

            /// <summary>
            /// Runs for every user tick or untick of a single sheet. Calls caused by code that
            /// holds the guard are skipped, because that code refreshes once at the end.
            /// </summary>
            private void SheetCheckBox_OnChecked(object sender, RoutedEventArgs e)
            {
                if (_updatingSelection)
                {
                    return;
                }

                UpdateAllGroupCheckStates();
                UpdateSelectedCount();
            }

            /// <summary>
            /// Backs the "All" and "Clear" buttons by setting every sheet box directly, then
            /// refreshes headers and the counter once.
            /// </summary>
            private void SetAllSheetsChecked(bool isChecked)
            {
                _updatingSelection = true;
                foreach (CheckBox checkBox in _sheetCheckBoxes)
                {
                    checkBox.IsChecked = isChecked;
                }
                _updatingSelection = false;
                UpdateAllGroupCheckStates();
                UpdateSelectedCount();
            }

            /// <summary>
            /// Sets every header under the item, both groups and sheets, and recurses only into
            /// groups, which it recognises by their TreeViewItem Tag.
            /// </summary>
            private static void SetChildrenChecked(TreeViewItem item, bool isChecked)
            {
                foreach (object child in item.Items)
                {
                    var childItem = child as TreeViewItem;
                    if (childItem?.Header is CheckBox childHeader)
                    {
                        childHeader.IsChecked = isChecked;
                        if (childHeader.Tag is TreeViewItem)
                        {
                            SetChildrenChecked(childItem, isChecked);
                        }
                    }
                }
            }

            /// <summary>
            /// Refreshes every top-level group. Each call recomputes its whole subtree, and
            /// top-level sheets are skipped because they have no derived state.
            /// </summary>
            private void UpdateAllGroupCheckStates()
            {
                _updatingSelection = true;
                foreach (object rootItem in _sheetsTreeView.Items)
                {
                    var item = rootItem as TreeViewItem;
                    if ((item?.Header as CheckBox)?.Tag is TreeViewItem)
                    {
                        UpdateGroupCheckState(item);
                    }
                }
                _updatingSelection = false;
            }

            /// <summary>
            /// Computes a group's state bottom-up and writes it to the header. No children gives
            /// false, all true gives true, all false gives false, and any mix gives null
            /// (indeterminate). For example, child states [true, null] give null, because null is
            /// neither true nor false.
            /// </summary>
            private static bool? UpdateGroupCheckState(TreeViewItem item)
            {
                var childStates = new List<bool?>();
                foreach (object child in item.Items)
                {
                    var childItem = child as TreeViewItem;
                    var childHeader = childItem?.Header as CheckBox;
                    if (childHeader == null)
                    {
                        continue;
                    }

                    if (childHeader.Tag is SheetBrowserItem)
                    {
                        childStates.Add(childHeader.IsChecked == true);
                    }
                    else if (childHeader.Tag is TreeViewItem)
                    {
                        childStates.Add(UpdateGroupCheckState(childItem));
                    }
                }

                bool? state;
                if (childStates.Count == 0)
                {
                    state = false;
                }
                else if (childStates.All(value => value == true))
                {
                    state = true;
                }
                else if (childStates.All(value => value == false))
                {
                    state = false;
                }
                else
                {
                    state = null;
                }

                var header = item.Header as CheckBox;
                if (header != null)
                {
                    header.IsChecked = state;
                }

                return state;
            }

            /// <summary>
            /// Counts ticked sheet boxes against all sheet boxes in the tree. For example, it shows
            /// 3 of 40.
            /// </summary>
            private void UpdateSelectedCount()
            {
                int selectedCount = _sheetCheckBoxes.Count(checkBox => checkBox.IsChecked == true);
                _selectedCountText.Text = "Выбрано листов: " + selectedCount + " из " + _sheetCheckBoxes.Count;
            }

            private static void CopyCountTextBox_OnPreviewTextInput(object sender, TextCompositionEventArgs e)
            {
                e.Handled = !e.Text.All(char.IsDigit);
            }

            /// <summary>
            /// Cancels any paste that is not text or not made only of digits, so pasted content
            /// follows the same rule as typing.
            /// </summary>
            private static void CopyCountTextBox_OnPaste(object sender, DataObjectPastingEventArgs e)
            {
                if (!e.DataObject.GetDataPresent(DataFormats.Text))
                {
                    e.CancelCommand();
                    return;
                }

                string text = e.DataObject.GetData(DataFormats.Text) as string;
                if (string.IsNullOrEmpty(text) || !text.All(char.IsDigit))
                {
                    e.CancelCommand();
                }
            }

            /// <summary>
            /// Doubles underscores so the access-text rendering of checkbox content shows them
            /// literally instead of treating one as a shortcut marker. Null and empty strings are
            /// returned unchanged.
            /// </summary>
            private static string EscapeAccessText(string text)
            {
                return string.IsNullOrEmpty(text) ? text : text.Replace("_", "__");
            }
        }

        /// <summary>
        /// One folder level of the sheet tree. Child folders and sheets are kept in separate lists,
        /// and the dialog always shows folders before sheets.
        /// </summary>
        private sealed class SheetBrowserNode
        {
            /// <summary>
            /// One natural-order comparer shared by all nodes, used for both folder names and sheet
            /// sort values.
            /// </summary>
            private static readonly ProjectBrowserNameComparer NameComparer = new ProjectBrowserNameComparer();

            public SheetBrowserNode(string name)
            {
                Name = name ?? string.Empty;
            }

            public string Name { get; }
            public List<SheetBrowserNode> Children { get; } = new List<SheetBrowserNode>();
            public List<SheetBrowserItem> Sheets { get; } = new List<SheetBrowserItem>();

            /// <summary>
            /// Recursive total of sheets in this node and all its descendants. The command checks
            /// it on the root to detect a document with no sheets.
            /// </summary>
            public int TotalSheetCount => Sheets.Count + Children.Sum(child => child.TotalSheetCount);

            /// <summary>
            /// Folder names are merged case-insensitively under the current culture, so "Arch" and
            /// "ARCH" at the same level become one node with the first spelling kept.
            /// </summary>
            public SheetBrowserNode GetOrAddChild(string name)
            {
                SheetBrowserNode existing = Children.FirstOrDefault(child => string.Equals(child.Name, name, StringComparison.CurrentCultureIgnoreCase));
                if (existing != null)
                {
                    return existing;
                }

                var created = new SheetBrowserNode(name);
                Children.Add(created);
                return created;
            }

            /// <summary>
            /// Sorts folders by name and sheets by sort value in natural order. For descending
            /// order both lists are reversed. The same direction then applies recursively to every
            /// subfolder.
            /// </summary>
            public void Sort(bool descending)
            {
                Children.Sort((left, right) => NameComparer.Compare(left.Name, right.Name));
                Sheets.Sort((left, right) => NameComparer.Compare(left.SortValue, right.SortValue));

                if (descending)
                {
                    Children.Reverse();
                    Sheets.Reverse();
                }

                foreach (SheetBrowserNode child in Children)
                {
                    child.Sort(descending);
                }
            }
        }

        /// <summary>
        /// Immutable sheet entry. IdKey caches the numeric id used to match the Revit preselection,
        /// and SortValue holds the text the browser sorts by.
        /// </summary>
        private sealed class SheetBrowserItem
        {
            public SheetBrowserItem(ElementId sheetId, string title, string sortValue)
            {
                SheetId = sheetId;
                IdKey = sheetId.ValueToLong();
                Title = title ?? string.Empty;
                SortValue = sortValue ?? string.Empty;
            }

            public ElementId SheetId { get; }
            public long IdKey { get; }
            public string Title { get; }
            public string SortValue { get; }
        }

        /// <summary>
        /// Carries the validated dialog choices into the engine. Ids are kept as ElementIds and
        /// resolved to sheets only when copying starts.
        /// </summary>
        private sealed class CopySheetsRequest
        {
            public CopySheetsRequest(
                IReadOnlyList<ElementId> selectedSheetIds,
                CopySheetsOptions options,
                int copyCount)
            {
                SelectedSheetIds = selectedSheetIds;
                Options = options;
                CopyCount = copyCount;
            }

            public IReadOnlyList<ElementId> SelectedSheetIds { get; }
            public CopySheetsOptions Options { get; }
            public int CopyCount { get; }
        }

        /// <summary>
        /// Immutable set of the five content switches from the dialog.
        /// </summary>
        private sealed class CopySheetsOptions
        {
            public CopySheetsOptions(bool copyViews, bool copySchedules, bool copyLegends, bool copyText, bool copyGenericAnnotations)
            {
                CopyViews = copyViews;
                CopySchedules = copySchedules;
                CopyLegends = copyLegends;
                CopyText = copyText;
                CopyGenericAnnotations = copyGenericAnnotations;
            }

            public bool CopyViews { get; }
            public bool CopySchedules { get; }
            public bool CopyLegends { get; }
            public bool CopyText { get; }
            public bool CopyGenericAnnotations { get; }

            /// <summary>
            /// Maps a content kind to its switch. Schedules are mapped too, but CopySchedules reads
            /// its flag directly.
            /// </summary>
            public bool Includes(CopyContentKind kind)
            {
                switch (kind)
                {
                    case CopyContentKind.Schedule:
                        return CopySchedules;
                    case CopyContentKind.Legend:
                        return CopyLegends;
                    case CopyContentKind.Text:
                        return CopyText;
                    case CopyContentKind.GenericAnnotation:
                        return CopyGenericAnnotations;
                    // View and any kind not listed fall through to the views switch.
                    default:
                        return CopyViews;
                }
            }
        }

        /// <summary>
        /// Mutable counters the engine increments as it works, plus the warning list shown at the
        /// end. CreatedPlacements counts both viewports and schedule placements.
        /// </summary>
        private sealed class CopySheetsResult
        {
            public int CreatedSheets { get; set; }
            public int CreatedViews { get; set; }
            public int PlacedSchedules { get; set; }
            public int CreatedLegends { get; set; }
            public int CreatedPlacements { get; set; }
            public int CopiedTextNotes { get; set; }
            public int CopiedGenericAnnotations { get; set; }
            public List<string> Warnings { get; } = new List<string>();
        }

        /// <summary>
        /// Performs the copy inside the transaction Execute has opened. Every method here assumes
        /// an open transaction, and failures that can be isolated are added to result.Warnings
        /// instead of being thrown.
        /// </summary>
        private static class SheetCopyEngine
        {
            /// <summary>
            /// Copy rounds form the outer loop and sheets the inner loop. With sheets S1 and S2 and
            /// 2 copies, the order is S1 copy 1, S2 copy 1, S1 copy 2, S2 copy 2.
            /// </summary>
            public static CopySheetsResult Copy(Document doc, CopySheetsRequest request)
            {
                var result = new CopySheetsResult();
                // Ids that no longer resolve to a sheet are dropped silently. With no sheets left,
                // the rounds create nothing.
                List<ViewSheet> sourceSheets = request.SelectedSheetIds
                    .Select(id => doc.GetElement(id) as ViewSheet)
                    .Where(sheet => sheet != null)
                    .ToList();

                for (int copyIndex = 1; copyIndex <= request.CopyCount; copyIndex++)
                {
                    // Reset for each round, so every round gets its own view duplicates. Within a
                    // round, a view placed on two selected sheets, as legends can be, is
                    // duplicated once and that duplicate is placed on both new sheets.
                    var duplicatedViewsBySourceId = new Dictionary<long, View>();
                    foreach (ViewSheet sourceSheet in sourceSheets)
                    {
                        ViewSheet targetSheet = CreateSheetSkeleton(doc, sourceSheet, result);
                        if (targetSheet == null)
                        {
                            continue;
                        }

                        result.CreatedSheets++;
                        // Regenerates after creation so the new sheet and its title block can be
                        // found and edited through collectors before parameters are copied.
                        doc.Regenerate();
                        // Identity parameters are skipped during copying, and SetSheetIdentity
                        // sets the number and name afterwards, so the source's unique sheet number
                        // is never assigned twice.
                        CopyElementParameters(sourceSheet, targetSheet);
                        CopyTitleBlockParameters(doc, sourceSheet, targetSheet);
                        SetSheetIdentity(doc, targetSheet, sourceSheet, copyIndex);

                        // Regenerates again after the identity and parameter edits, before views,
                        // schedules and annotations are placed on the new sheet.
                        doc.Regenerate();
                        CopyViewports(doc, sourceSheet, targetSheet, request.Options, copyIndex, duplicatedViewsBySourceId, result);
                        CopySchedules(doc, sourceSheet, targetSheet, request.Options, result);
                        CopySheetAnnotations(doc, sourceSheet, targetSheet, request.Options, result);
                    }
                }

                return result;
            }

            /// <summary>
            /// Creates an empty sheet of the same kind. Placeholder sheets stay placeholders. Other
            /// sheets get the type of the source's first title block, or InvalidElementId when it
            /// has none. Any failure becomes a warning and null, and the caller then skips that
            /// sheet for this round.
            /// </summary>
            private static ViewSheet CreateSheetSkeleton(Document doc, ViewSheet sourceSheet, CopySheetsResult result)
            {
                try
                {
                    if (IsPlaceholder(sourceSheet))
                    {
                        return ViewSheet.CreatePlaceholder(doc);
                    }

                    ElementId titleBlockTypeId = GetTitleBlockTypeId(doc, sourceSheet);
                    return ViewSheet.Create(doc, titleBlockTypeId);
                }
                catch (Exception ex)
                {
                    result.Warnings.Add("Лист " + FormatSheetTitle(sourceSheet) + " не скопирован: " + ex.Message);
                    return null;
                }
            }

            /// <summary>
            /// Only the first title block found on the sheet decides the type of the new sheet.
            /// </summary>
            private static ElementId GetTitleBlockTypeId(Document doc, ViewSheet sheet)
            {
                FamilyInstance sourceTitleBlock = GetFirstTitleBlock(doc, sheet);
                return sourceTitleBlock == null ? ElementId.InvalidElementId : sourceTitleBlock.GetTypeId();
            }

            /// <summary>
            /// Uses a sheet-scoped collector, so only instances owned by that sheet are found. Any
            /// failure is reported as no title block.
            /// </summary>
            private static FamilyInstance GetFirstTitleBlock(Document doc, ViewSheet sheet)
            {
                try
                {
                    return new FilteredElementCollector(doc, sheet.Id)
                        .OfCategory(BuiltInCategory.OST_TitleBlocks)
                        .OfClass(typeof(FamilyInstance))
                        .Cast<FamilyInstance>()
                        .FirstOrDefault();
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// Copies title block instance values, such as fields filled in on the sheet, pairing
            /// only the first title block on each sheet. Nothing happens if either sheet has none.
            /// </summary>
            private static void CopyTitleBlockParameters(Document doc, ViewSheet sourceSheet, ViewSheet targetSheet)
            {
                FamilyInstance sourceTitleBlock = GetFirstTitleBlock(doc, sourceSheet);
                FamilyInstance targetTitleBlock = GetFirstTitleBlock(doc, targetSheet);
                if (sourceTitleBlock == null || targetTitleBlock == null)
                {
                    return;
                }

                CopyElementParameters(sourceTitleBlock, targetTitleBlock);
            }

            /// <summary>
            /// Appends the round's suffix to the source number and name. For example, with source
            /// number A101 in round 2, the code tries "A101 копия 2" and adds a counter if that
            /// number is already taken.
            /// </summary>
            private static void SetSheetIdentity(Document doc, ViewSheet targetSheet, ViewSheet sourceSheet, int copyIndex)
            {
                string suffix = BuildCopySuffix(copyIndex);
                string preferredNumber = BuildSuffixedName(sourceSheet.SheetNumber, "Лист", suffix);
                SetUniqueSheetNumber(targetSheet, preferredNumber);

                string preferredName = BuildSuffixedName(sourceSheet.Name, "Лист", suffix);
                SetUniqueViewName(targetSheet, preferredName);
            }

            /// <summary>
            /// Places a copy of each viewport on the target sheet. Template views, excluded kinds
            /// and views that cannot be duplicated are skipped. Each placement keeps the source box
            /// centre, type, rotation and label settings. A failure on one viewport becomes a
            /// warning and does not stop the rest.
            /// </summary>
            private static void CopyViewports(
                Document doc,
                ViewSheet sourceSheet,
                ViewSheet targetSheet,
                CopySheetsOptions options,
                int copyIndex,
                IDictionary<long, View> duplicatedViewsBySourceId,
                CopySheetsResult result)
            {
                foreach (Viewport sourceViewport in GetViewportsOnSheet(doc, sourceSheet))
                {
                    var sourceView = doc.GetElement(sourceViewport.ViewId) as View;
                    if (sourceView == null || sourceView.IsTemplate)
                    {
                        continue;
                    }

                    // Only legends are told apart here. Every other viewport view counts as an
                    // ordinary view under the views switch.
                    CopyContentKind kind = sourceView.ViewType == ViewType.Legend
                        ? CopyContentKind.Legend
                        : CopyContentKind.View;
                    if (!options.Includes(kind))
                    {
                        continue;
                    }

                    // Can return a duplicate made earlier in the same round for another sheet.
                    // Null means duplication failed and a warning has already been recorded.
                    View targetView = GetOrCreateDuplicatedView(doc, sourceView, kind, copyIndex, duplicatedViewsBySourceId, result);
                    if (targetView == null)
                    {
                        continue;
                    }

                    try
                    {
                        // A view Revit will not put on this sheet, such as a duplicate already
                        // placed elsewhere in this round, gives a warning instead of an exception.
                        if (!Viewport.CanAddViewToSheet(doc, targetSheet.Id, targetView.Id))
                        {
                            result.Warnings.Add("Вид " + GetSafeViewName(targetView) + " нельзя разместить на листе " + FormatSheetTitle(targetSheet) + ".");
                            continue;
                        }

                        // Using the source box centre as the placement point puts the copy where
                        // the original sat on its sheet.
                        Viewport targetViewport = Viewport.Create(doc, targetSheet.Id, targetView.Id, sourceViewport.GetBoxCenter());
                        CopyViewportSettings(sourceViewport, targetViewport);
                        result.CreatedPlacements++;
                    }
                    catch (Exception ex)
                    {
                        result.Warnings.Add("Вид " + GetSafeViewName(sourceView) + " не размещён на листе " + FormatSheetTitle(targetSheet) + ": " + ex.Message);
                    }
                }
            }

            /// <summary>
            /// Sheet-scoped collector of viewports. The list is materialised so it is stable while
            /// the loop adds viewports to the other sheet. Any failure gives an empty sequence.
            /// </summary>
            private static IEnumerable<Viewport> GetViewportsOnSheet(Document doc, ViewSheet sheet)
            {
                try
                {
                    return new FilteredElementCollector(doc, sheet.Id)
                        .OfClass(typeof(Viewport))
                        .Cast<Viewport>()
                        .ToList();
                }
                catch
                {
                    return Enumerable.Empty<Viewport>();
                }
            }

            /// <summary>
            /// Places the same schedule again on the new sheet rather than duplicating it. Title
            /// block revision schedules are left out, and each success counts both as a schedule
            /// and as a placement.
            /// </summary>
            private static void CopySchedules(Document doc, ViewSheet sourceSheet, ViewSheet targetSheet, CopySheetsOptions options, CopySheetsResult result)
            {
                if (!options.CopySchedules)
                {
                    return;
                }

                foreach (ScheduleSheetInstance scheduleInstance in GetScheduleInstancesOnSheet(doc, sourceSheet))
                {
                    var schedule = doc.GetElement(scheduleInstance.ScheduleId) as ViewSchedule;
                    if (schedule == null || schedule.IsTemplate)
                    {
                        continue;
                    }

                    try
                    {
                        ScheduleSheetInstance newInstance = ScheduleSheetInstance.Create(doc, targetSheet.Id, schedule.Id, GetSchedulePoint(scheduleInstance, sourceSheet));
                        CopyElementParameters(scheduleInstance, newInstance);
                        result.PlacedSchedules++;
                        result.CreatedPlacements++;
                    }
                    catch (Exception ex)
                    {
                        result.Warnings.Add("Спецификация " + GetSafeViewName(schedule) + " не размещена на листе " + FormatSheetTitle(targetSheet) + ": " + ex.Message);
                    }
                }
            }

            /// <summary>
            /// Scans all schedule instances in the document and keeps those whose owner view is
            /// this sheet, minus title block revision schedules. Any failure gives an empty list.
            /// </summary>
            private static IEnumerable<ScheduleSheetInstance> GetScheduleInstancesOnSheet(Document doc, ViewSheet sheet)
            {
                try
                {
                    return new FilteredElementCollector(doc)
                        .OfClass(typeof(ScheduleSheetInstance))
                        .Cast<ScheduleSheetInstance>()
                        .Where(instance => SameElementId(instance.OwnerViewId, sheet.Id) && !IsTitleblockRevisionSchedule(instance))
                        .ToList();
                }
                catch
                {
                    return Enumerable.Empty<ScheduleSheetInstance>();
                }
            }

            /// <summary>
            /// Cache lookup by numeric source id. The first request in a round duplicates the view
            /// and counts it as a legend or a view. Later requests return the same object and do
            /// not count again.
            /// </summary>
            private static View GetOrCreateDuplicatedView(
                Document doc,
                View sourceView,
                CopyContentKind kind,
                int copyIndex,
                IDictionary<long, View> duplicatedViewsBySourceId,
                CopySheetsResult result)
            {
                long sourceKey = sourceView.Id.ValueToLong();
                if (duplicatedViewsBySourceId.TryGetValue(sourceKey, out View duplicatedView))
                {
                    return duplicatedView;
                }

                View newView = DuplicateView(doc, sourceView, copyIndex, result);
                if (newView == null)
                {
                    return null;
                }

                // Only successful duplicates are cached, so a failed view is tried again, and
                // warned about again, if another sheet needs it.
                duplicatedViewsBySourceId[sourceKey] = newView;
                if (kind == CopyContentKind.Legend)
                {
                    result.CreatedLegends++;
                }
                else
                {
                    result.CreatedViews++;
                }

                return newView;
            }

            /// <summary>
            /// Duplicates and renames one view. Every failure path adds a warning and returns null,
            /// so callers need only check for null.
            /// </summary>
            private static View DuplicateView(Document doc, View sourceView, int copyIndex, CopySheetsResult result)
            {
                try
                {
                    // Duplication with detailing is tried first. When the view refuses it, plain
                    // Duplicate is checked next, and if that is refused as well the view is
                    // reported as not duplicable.
                    var duplicateOption = CanViewBeDuplicated(sourceView, ViewDuplicateOption.WithDetailing)
                        ? ViewDuplicateOption.WithDetailing
                        : ViewDuplicateOption.Duplicate;

                    if (!CanViewBeDuplicated(sourceView, duplicateOption))
                    {
                        result.Warnings.Add("Вид " + GetSafeViewName(sourceView) + " нельзя продублировать.");
                        return null;
                    }

                    ElementId duplicatedViewId = sourceView.Duplicate(duplicateOption);
                    var duplicatedView = doc.GetElement(duplicatedViewId) as View;
                    // A missing result, or an id equal to the source, is treated as no duplicate,
                    // so the source view itself is never renamed or placed.
                    if (duplicatedView == null || SameElementId(duplicatedView.Id, sourceView.Id))
                    {
                        result.Warnings.Add("Вид " + GetSafeViewName(sourceView) + " не был продублирован Revit.");
                        return null;
                    }

                    string suffix = BuildCopySuffix(copyIndex);
                    // The duplicate is named after the source view with the round suffix. A blank
                    // source name falls back to the view fallback word, and a name clash adds "
                    // (2)", " (3)" and so on.
                    string preferredName = BuildSuffixedName(GetSafeViewName(sourceView), "Вид", suffix);
                    SetUniqueViewName(duplicatedView, preferredName);
                    return duplicatedView;
                }
                catch (Exception ex)
                {
                    result.Warnings.Add("Вид " + GetSafeViewName(sourceView) + " не скопирован: " + ex.Message);
                    return null;
                }
            }

            private static bool CanViewBeDuplicated(View view, ViewDuplicateOption option)
            {
                try
                {
                    return view != null && view.CanViewBeDuplicated(option);
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Applies the source viewport type first. A type change failure is swallowed so
            /// rotation and label settings are still attempted.
            /// </summary>
            private static void CopyViewportSettings(Viewport sourceViewport, Viewport targetViewport)
            {
                try
                {
                    ElementId typeId = sourceViewport.GetTypeId();
                    if (!SameElementId(typeId, targetViewport.GetTypeId()))
                    {
                        targetViewport.ChangeTypeId(typeId);
                    }
                }
                catch
                {
                }

                CopyViewportRotation(sourceViewport, targetViewport);
                CopyViewportLabelSettings(sourceViewport, targetViewport);
            }

            /// <summary>
            /// Reads and writes Rotation through reflection. When the property is missing or
            /// read-only, or the set throws, the viewport simply keeps its default rotation.
            /// </summary>
            private static void CopyViewportRotation(Viewport sourceViewport, Viewport targetViewport)
            {
                try
                {
                    PropertyInfo rotationProperty = typeof(Viewport).GetProperty("Rotation", BindingFlags.Instance | BindingFlags.Public);
                    if (rotationProperty == null || !rotationProperty.CanRead || !rotationProperty.CanWrite)
                    {
                        return;
                    }

                    object rotationValue = rotationProperty.GetValue(sourceViewport, null);
                    rotationProperty.SetValue(targetViewport, rotationValue, null);
                }
                catch
                {
                }
            }

            /// <summary>
            /// Copies the label offset and label line length by property name. Each property is
            /// handled on its own, so one missing property does not block the other.
            /// </summary>
            private static void CopyViewportLabelSettings(Viewport sourceViewport, Viewport targetViewport)
            {
                CopyWritableViewportProperty(sourceViewport, targetViewport, "LabelOffset");
                CopyWritableViewportProperty(sourceViewport, targetViewport, "LabelLineLength");
            }

            /// <summary>
            /// Generic reflection copy of one public Viewport property. Nothing happens unless the
            /// property exists and can be both read and written, and exceptions are swallowed.
            /// </summary>
            private static void CopyWritableViewportProperty(Viewport sourceViewport, Viewport targetViewport, string propertyName)
            {
                try
                {
                    PropertyInfo property = typeof(Viewport).GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
                    if (property == null || !property.CanRead || !property.CanWrite)
                    {
                        return;
                    }

                    object value = property.GetValue(sourceViewport, null);
                    property.SetValue(targetViewport, value, null);
                }
                catch
                {
                }
            }

            /// <summary>
            /// Finds the placement point in three steps: the instance's Point property read by
            /// reflection; else the centre of its bounding box on the source sheet; else the
            /// origin. For example, a box from (1, 2) to (3, 4) gives (2, 3, 0).
            /// </summary>
            private static XYZ GetSchedulePoint(ScheduleSheetInstance instance, ViewSheet sourceSheet)
            {
                try
                {
                    PropertyInfo pointProperty = typeof(ScheduleSheetInstance).GetProperty("Point", BindingFlags.Instance | BindingFlags.Public);
                    if (pointProperty != null && pointProperty.PropertyType == typeof(XYZ))
                    {
                        var point = pointProperty.GetValue(instance, null) as XYZ;
                        if (point != null)
                        {
                            return point;
                        }
                    }
                }
                catch
                {
                }

                try
                {
                    BoundingBoxXYZ bbox = instance.get_BoundingBox(sourceSheet);
                    if (bbox != null)
                    {
                        return new XYZ((bbox.Min.X + bbox.Max.X) * 0.5, (bbox.Min.Y + bbox.Max.Y) * 0.5, 0);
                    }
                }
                catch
                {
                }

                return XYZ.Zero;
            }

            /// <summary>
            /// Copies text notes and generic annotations owned by the source sheet onto the target
            /// in one call, at the same sheet positions. The counters grow only if that call
            /// succeeds, so a failure warns once for the whole batch.
            /// </summary>
            private static void CopySheetAnnotations(
                Document doc,
                ViewSheet sourceSheet,
                ViewSheet targetSheet,
                CopySheetsOptions options,
                CopySheetsResult result)
            {
                if (!options.CopyText && !options.CopyGenericAnnotations)
                {
                    return;
                }

                var idsToCopy = new List<ElementId>();
                int textCount = 0;
                int annotationCount = 0;

                foreach (Element element in GetSheetOwnedElements(doc, sourceSheet))
                {
                    if (element == null)
                    {
                        continue;
                    }

                    // When both switches are on, an element is added once, through the first
                    // matching branch. With text off, a text note is never collected.
                    if (options.CopyText && IsCategory(element, BuiltInCategory.OST_TextNotes))
                    {
                        idsToCopy.Add(element.Id);
                        textCount++;
                    }
                    else if (options.CopyGenericAnnotations && IsCategory(element, BuiltInCategory.OST_GenericAnnotation))
                    {
                        idsToCopy.Add(element.Id);
                        annotationCount++;
                    }
                }

                if (idsToCopy.Count == 0)
                {
                    return;
                }

                try
                {
                    // Identity transform and sheet-to-sheet copy, so each annotation lands at the
                    // same coordinates it had on the source sheet.
                    ElementTransformUtils.CopyElements(sourceSheet, idsToCopy, targetSheet, Transform.Identity, new CopyPasteOptions());
                    result.CopiedTextNotes += textCount;
                    result.CopiedGenericAnnotations += annotationCount;
                }
                catch (Exception ex)
                {
                    result.Warnings.Add("Аннотации листа " + FormatSheetTitle(sourceSheet) + " не скопированы: " + ex.Message);
                }
            }

            /// <summary>
            /// Everything owned by the sheet that is not a type, a viewport, a schedule instance or
            /// a title block. These are the candidates for the annotation copy. Any failure gives
            /// an empty list.
            /// </summary>
            private static IEnumerable<Element> GetSheetOwnedElements(Document doc, ViewSheet sheet)
            {
                try
                {
                    return new FilteredElementCollector(doc, sheet.Id)
                        .WhereElementIsNotElementType()
                        .ToElements()
                        .Where(element => !(element is Viewport)
                            && !(element is ScheduleSheetInstance)
                            && !IsCategory(element, BuiltInCategory.OST_TitleBlocks))
                        .ToList();
                }
                catch
                {
                    return Enumerable.Empty<Element>();
                }
            }

            /// <summary>
            /// Copies every writable parameter whose name also exists on the target, skipping sheet
            /// and view identity parameters on either side. Each parameter has its own try, so one
            /// failing set does not stop the rest.
            /// </summary>
            private static void CopyElementParameters(Element source, Element target)
            {
                if (source == null || target == null)
                {
                    return;
                }

                foreach (Parameter sourceParam in source.Parameters)
                {
                    try
                    {
                        var definition = sourceParam.Definition;
                        if (definition == null || string.IsNullOrWhiteSpace(definition.Name))
                        {
                            continue;
                        }

                        if (IsIdentityParameter(sourceParam))
                        {
                            continue;
                        }

                        // Pairing is by display name, so a target parameter with the same name but
                        // a different storage type can be found here. The set for it then fails
                        // and is swallowed.
                        Parameter targetParam = target.LookupParameter(definition.Name);
                        if (targetParam == null || targetParam.IsReadOnly)
                        {
                            continue;
                        }

                        if (IsIdentityParameter(targetParam))
                        {
                            continue;
                        }

                        CopyParameterValue(sourceParam, targetParam);
                    }
                    catch
                    {
                    }
                }
            }

            /// <summary>
            /// Identifies sheet number, sheet name and view name parameters, first by built-in id
            /// and then by English or Russian display name. Copying them would either collide with
            /// the source's unique number or overwrite the names set for the copy.
            /// </summary>
            private static bool IsIdentityParameter(Parameter parameter)
            {
                if (parameter == null)
                {
                    return false;
                }

                try
                {
                    long id = parameter.Id.ValueToLong();
                    // Built-in parameter ids fit in an int, so only values in that range are cast
                    // to the enum. Larger ids skip straight to the name check.
                    if (id >= int.MinValue && id <= int.MaxValue)
                    {
                        var builtInId = (BuiltInParameter)(int)id;
                        if (builtInId == BuiltInParameter.SHEET_NAME
                            || builtInId == BuiltInParameter.SHEET_NUMBER
                            || builtInId == BuiltInParameter.VIEW_NAME)
                        {
                            return true;
                        }
                    }
                }
                catch
                {
                }

                string name = parameter.Definition?.Name;
                return !string.IsNullOrWhiteSpace(name) && IsIdentityParameterName(name);
            }

            private static bool IsIdentityParameterName(string name)
            {
                return string.Equals(name, "Sheet Name", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, "Sheet Number", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, "View Name", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, "Имя листа", StringComparison.CurrentCultureIgnoreCase)
                    || string.Equals(name, "Номер листа", StringComparison.CurrentCultureIgnoreCase)
                    || string.Equals(name, "Имя вида", StringComparison.CurrentCultureIgnoreCase);
            }

            /// <summary>
            /// Copies the raw stored value by storage type. StorageType.None is ignored, and
            /// ElementId values are copied as the same id, so both elements then refer to the same
            /// element.
            /// </summary>
            private static void CopyParameterValue(Parameter source, Parameter target)
            {
                if (source == null || target == null || target.IsReadOnly)
                {
                    return;
                }

                switch (source.StorageType)
                {
                    case StorageType.Double:
                        target.Set(source.AsDouble());
                        break;
                    case StorageType.Integer:
                        target.Set(source.AsInteger());
                        break;
                    case StorageType.String:
                        target.Set(source.AsString());
                        break;
                    case StorageType.ElementId:
                        target.Set(source.AsElementId());
                        break;
                }
            }

            /// <summary>
            /// Tries the preferred number, then adds " (2)" through " (1000)", and keeps the first
            /// one Revit accepts. If "A101 копия 1" is taken, the next try is "A101 копия 1 (2)".
            /// When all 1000 fail, the sheet keeps the number Revit gave it on creation.
            /// </summary>
            private static void SetUniqueSheetNumber(ViewSheet targetSheet, string preferredNumber)
            {
                string baseNumber = string.IsNullOrWhiteSpace(preferredNumber) ? "Лист" : preferredNumber.Trim();
                for (int index = 0; index < 1000; index++)
                {
                    string candidate = index == 0
                        ? baseNumber
                        : baseNumber + " (" + (index + 1).ToString(CultureInfo.InvariantCulture) + ")";
                    try
                    {
                        targetSheet.SheetNumber = candidate;
                        return;
                    }
                    catch
                    {
                    }
                }
            }

            /// <summary>
            /// Same scheme as for sheet numbers, applied to view names and, through
            /// SetSheetIdentity, to sheet names. If every try fails, the view keeps the name Revit
            /// gave it.
            /// </summary>
            private static void SetUniqueViewName(View view, string preferredName)
            {
                string baseName = string.IsNullOrWhiteSpace(preferredName) ? "Вид" : preferredName.Trim();
                for (int index = 0; index < 1000; index++)
                {
                    string candidate = index == 0
                        ? baseName
                        : baseName + " (" + (index + 1).ToString(CultureInfo.InvariantCulture) + ")";
                    try
                    {
                        view.Name = candidate;
                        return;
                    }
                    catch
                    {
                    }
                }
            }

            /// <summary>
            /// Uses the trimmed name, or the fallback word when the name is blank, followed by the
            /// suffix.
            /// </summary>
            private static string BuildSuffixedName(string name, string fallback, string suffix)
            {
                string baseName = string.IsNullOrWhiteSpace(name) ? fallback : name.Trim();
                return baseName + suffix;
            }

            /// <summary>
            /// The suffix uses the 1-based round number written with the invariant culture, so
            /// round 3 always produces " копия 3".
            /// </summary>
            private static string BuildCopySuffix(int copyIndex)
            {
                return " копия " + copyIndex.ToString(CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// A failing property read is treated as not a placeholder, so that sheet goes down the
            /// normal title block path.
            /// </summary>
            private static bool IsPlaceholder(ViewSheet sheet)
            {
                try
                {
                    return sheet != null && sheet.IsPlaceholder;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Rebuilds the project browser's sheet grouping: folders come from the current browser
        /// organization, and sorting uses its sort parameter and direction. Without an organization
        /// every sheet lands at the root, sorted ascending by number and name.
        /// </summary>
        private static class SheetBrowserBuilder
        {
            /// <summary>
            /// Places each sheet into nested folder nodes following its browser folder path,
            /// creating folders on first use. The whole tree is sorted once at the end.
            /// </summary>
            public static SheetBrowserNode Build(Document doc)
            {
                BrowserOrganization organization = GetCurrentSheetBrowserOrganization(doc);
                bool descending = GetBrowserSortDescending(organization);
                ElementId sortingParameterId = GetSortingParameterId(organization);
                var root = new SheetBrowserNode(string.Empty);

                var sheets = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>();

                foreach (ViewSheet sheet in sheets)
                {
                    var item = new SheetBrowserItem(sheet.Id, FormatSheetTitle(sheet), GetSheetSortValue(sheet, sortingParameterId));
                    IList<string> folderPath = GetBrowserFolderPath(sheet, organization);
                    SheetBrowserNode target = root;
                    // Blank folder names are skipped, so a sheet with an empty grouping value
                    // moves up to the nearest named ancestor instead of sitting in an unnamed
                    // folder.
                    foreach (string folderName in folderPath.Where(value => !string.IsNullOrWhiteSpace(value)))
                    {
                        target = target.GetOrAddChild(folderName);
                    }

                    target.Sheets.Add(item);
                }

                root.Sort(descending);
                return root;
            }

            /// <summary>
            /// Finds the static method by reflection. When it is missing or throws, the result is
            /// null, and the builder falls back to a flat tree.
            /// </summary>
            private static BrowserOrganization GetCurrentSheetBrowserOrganization(Document doc)
            {
                try
                {
                    MethodInfo method = typeof(BrowserOrganization).GetMethod(
                        "GetCurrentBrowserOrganizationForSheets",
                        BindingFlags.Static | BindingFlags.Public,
                        null,
                        new[] { typeof(Document) },
                        null);

                    return method?.Invoke(null, new object[] { doc }) as BrowserOrganization;
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// Returns the sheet's folder names from outermost to innermost as the organization
            /// gives them, dropping blank entries. A null organization, a null result or an
            /// exception gives an empty path.
            /// </summary>
            private static IList<string> GetBrowserFolderPath(ViewSheet sheet, BrowserOrganization organization)
            {
                if (organization == null)
                {
                    return new List<string>();
                }

                try
                {
                    IList<FolderItemInfo> folders = organization.GetFolderItems(sheet.Id);
                    if (folders == null)
                    {
                        return new List<string>();
                    }

                    var result = new List<string>();
                    foreach (FolderItemInfo folder in folders)
                    {
                        if (!string.IsNullOrWhiteSpace(folder?.Name))
                        {
                            result.Add(folder.Name);
                        }
                    }

                    return result;
                }
                catch
                {
                    return new List<string>();
                }
            }

            /// <summary>
            /// Descending only when an organization exists and says so. Any failure keeps ascending
            /// order.
            /// </summary>
            private static bool GetBrowserSortDescending(BrowserOrganization organization)
            {
                try
                {
                    return organization != null && organization.SortingOrder == SortingOrder.Descending;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Tries a SortingParameterId property first, then a parameterless
            /// GetSortingParameterId method, both by reflection. If neither exists or either
            /// throws, InvalidElementId is returned, and sorting then falls back to number and
            /// name.
            /// </summary>
            private static ElementId GetSortingParameterId(BrowserOrganization organization)
            {
                if (organization == null)
                {
                    return ElementId.InvalidElementId;
                }

                try
                {
                    PropertyInfo property = typeof(BrowserOrganization).GetProperty("SortingParameterId", BindingFlags.Instance | BindingFlags.Public);
                    if (property != null && typeof(ElementId).IsAssignableFrom(property.PropertyType))
                    {
                        return property.GetValue(organization, null) as ElementId ?? ElementId.InvalidElementId;
                    }

                    MethodInfo method = typeof(BrowserOrganization).GetMethod("GetSortingParameterId", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
                    if (method != null && typeof(ElementId).IsAssignableFrom(method.ReturnType))
                    {
                        return method.Invoke(organization, null) as ElementId ?? ElementId.InvalidElementId;
                    }
                }
                catch
                {
                }

                return ElementId.InvalidElementId;
            }

            /// <summary>
            /// Uses the sorting parameter's displayed value when it is not blank, otherwise "number
            /// name". For example, a sheet A101 "Plan" with no sort value sorts as "A101 Plan".
            /// </summary>
            private static string GetSheetSortValue(ViewSheet sheet, ElementId sortingParameterId)
            {
                string sortingValue = GetParameterDisplayValue(sheet, sortingParameterId);
                if (!string.IsNullOrWhiteSpace(sortingValue))
                {
                    return sortingValue;
                }

                string number = sheet.SheetNumber ?? string.Empty;
                string name = sheet.Name ?? string.Empty;
                return number + " " + name;
            }

            /// <summary>
            /// Scans the element's parameters for the first one whose numeric id matches. An
            /// invalid id, no match or an exception gives an empty string.
            /// </summary>
            private static string GetParameterDisplayValue(Element element, ElementId parameterId)
            {
                if (element == null || IsInvalidElementId(parameterId))
                {
                    return string.Empty;
                }

                try
                {
                    long targetId = parameterId.ValueToLong();
                    foreach (Parameter parameter in element.Parameters)
                    {
                        if (parameter == null || parameter.Id == null)
                        {
                            continue;
                        }

                        if (parameter.Id.ValueToLong() != targetId)
                        {
                            continue;
                        }

                        // String parameters return their raw text. Other storage types return
                        // Revit's formatted display string, with units where they apply.
                        if (parameter.StorageType == StorageType.String)
                        {
                            return parameter.AsString() ?? string.Empty;
                        }

                        return parameter.AsValueString() ?? string.Empty;
                    }
                }
                catch
                {
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Natural-order string comparison. Runs of digits are compared by numeric value and runs
        /// of other text without case under the current culture, so A2 sorts before A10.
        /// </summary>
        private sealed class ProjectBrowserNameComparer : IComparer<string>
        {
            public int Compare(string x, string y)
            {
                // Same reference, including both null, is equal. Otherwise null is treated as the
                // empty string.
                if (ReferenceEquals(x, y))
                {
                    return 0;
                }

                x = x ?? string.Empty;
                y = y ?? string.Empty;

                int ix = 0;
                int iy = 0;
                while (ix < x.Length && iy < y.Length)
                {
                    bool xDigit = char.IsDigit(x[ix]);
                    bool yDigit = char.IsDigit(y[iy]);

                    // When both positions start a digit run, the numeric comparison also moves
                    // both indexes past their runs, and the loop continues only when the runs are
                    // equal.
                    if (xDigit && yDigit)
                    {
                        int numericCompare = CompareDigitRuns(x, ref ix, y, ref iy);
                        if (numericCompare != 0)
                        {
                            return numericCompare;
                        }
                        continue;
                    }

                    // At least one side is not a digit here. Each side consumes its non-digit run,
                    // which may be empty. For "1A" against "B", the runs are "" and "B", so the
                    // string starting with a digit sorts first.
                    int start1 = ix;
                    int start2 = iy;

                    while (ix < x.Length && !char.IsDigit(x[ix]))
                    {
                        ix++;
                    }

                    while (iy < y.Length && !char.IsDigit(y[iy]))
                    {
                        iy++;
                    }

                    string text1 = x.Substring(start1, ix - start1);
                    string text2 = y.Substring(start2, iy - start2);
                    int textCompare = string.Compare(text1, text2, StringComparison.CurrentCultureIgnoreCase);
                    if (textCompare != 0)
                    {
                        return textCompare;
                    }
                }

                // Reached when either string runs out. For example, "A" against "A1": the "A" runs
                // match, x ends, and the shorter string sorts first.
                return x.Length.CompareTo(y.Length);
            }

            /// <summary>
            /// Compares two digit runs as unbounded numbers without parsing, so no overflow is
            /// possible: zeros are trimmed, then the shorter run is smaller, then equal lengths
            /// compare ordinally. Both indexes are left just after their runs.
            /// </summary>
            private static int CompareDigitRuns(string x, ref int ix, string y, ref int iy)
            {
                int start1 = ix;
                int start2 = iy;

                while (ix < x.Length && char.IsDigit(x[ix]))
                {
                    ix++;
                }

                while (iy < y.Length && char.IsDigit(y[iy]))
                {
                    iy++;
                }

                string digits1 = TrimLeadingZeroes(x.Substring(start1, ix - start1));
                string digits2 = TrimLeadingZeroes(y.Substring(start2, iy - start2));

                int lengthCompare = digits1.Length.CompareTo(digits2.Length);
                if (lengthCompare != 0)
                {
                    return lengthCompare;
                }

                int textCompare = string.CompareOrdinal(digits1, digits2);
                if (textCompare != 0)
                {
                    return textCompare;
                }

                // When the values are equal, the run with fewer raw digits sorts first, so "7"
                // comes before "007" and the order stays consistent.
                return (ix - start1).CompareTo(iy - start2);
            }

            /// <summary>
            /// An all-zero run such as "000" becomes "0", so it still has length 1 and compares
            /// equal to "0".
            /// </summary>
            private static string TrimLeadingZeroes(string value)
            {
                string trimmed = value.TrimStart('0');
                return trimmed.Length == 0 ? "0" : trimmed;
            }
        }
    }
}
