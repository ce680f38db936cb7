/*
 * Builds and lays out a Xamarin.Forms Grid for viewing or editing one value of an entity through
 * an adapter. The grid holds a prompt with an optional required marker and value-needed icon, a
 * read-only value label or an editable entry, a unit label, a clear button, and a detail row that
 * can show a difference. The constructor creates the controls with the grid invisible, and each
 * new grid Width triggers RefreshColumnWidths on the main thread. That method picks separate rows
 * or one shared row, reassigns grid positions and reveals the grid. Subclasses supply
 * CurrentValue, Validate and the entry through SetValueEntry, then call ValueChanged, whose
 * refresh is held back while StartCompoundValueChange / CompleteCompoundValueChange brackets are
 * open.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Dalrenix.Mobile.Xam.Validators;
using Xamarin.Forms;

namespace Dalrenix.Mobile.Xam.UiComponents.Entities
{
    abstract class AbstractEntityViewModel<T> : BindableObject, IEntityViewModel
    {
        /// <summary>
        /// Message name sent through MessagingCenter by every HandleValueChanged run, with this
        /// view model as the sender.
        /// </summary>
        public const string EntityValueChanged = "EntityValueChanged";
        /// <summary>
        /// Grid widths at or below this value force the separate-rows layout even when the column
        /// definition asks for a shared row; a width of exactly 400 still gives separate rows.
        /// </summary>
        const int MinWidthForSharedPromptValueRow = 400;

        /// <summary>
        /// Bindable mirror of the abstract CurrentValue; HandleValueChanged writes into it so
        /// two-way bindings see each change.
        /// </summary>
        internal static readonly BindableProperty CurrentValueProperty =
            BindableProperty.Create(
                nameof(CurrentValue),
                typeof(string),
                typeof(AbstractEntityViewModel<T>),
                defaultValue: null,
                BindingMode.TwoWay);

        /// <summary>
        /// Backing store for IsDirty, written only through RefreshIsDirty.
        /// </summary>
        internal static readonly BindableProperty IsDirtyProperty =
            BindableProperty.Create(
                nameof(IsDirty),
                typeof(bool),
                typeof(AbstractEntityViewModel<T>),
                defaultValue: false,
                BindingMode.TwoWay);

        protected static readonly FileImageSource ValueNeededIcon = new FileImageSource { File = "ValueNeededIcon.png" };
        protected static readonly FileImageSource CalendarIcon = new FileImageSource { File = "CalendarIcon.png" };
        protected static readonly FileImageSource ClockIcon = new FileImageSource { File = "ClockIcon.png" };
        protected static readonly FileImageSource HistoryImage = new FileImageSource { File = "HistoryIcon.png" };

        /// <summary>
        /// Default layout: in shared-row mode the prompt column gets 40% of the grid width, so a
        /// 500-wide grid gives a 200-wide prompt column.
        /// </summary>
        protected static readonly ColumnWidthDefinition DefaultColumnWidth = new ColumnWidthDefinition(
            ColumnWidthMode.PercentagePromptWidth, 0.4);

        /// <summary>
        /// The width item is not read in this mode; RefreshColumnWidths sends it straight to
        /// DrawSeparateLabelValueRows.
        /// </summary>
        protected static readonly ColumnWidthDefinition SeparateRows = new ColumnWidthDefinition(
            ColumnWidthMode.SeparateRows, 0);

        protected enum ColumnWidthMode
        {
            PercentagePromptWidth,
            FixedValueWidth,
            SeparateRows,
        }

        /// <summary>
        /// Gives readable names to the two tuple items: layout mode and its width value.
        /// </summary>
        protected class ColumnWidthDefinition : Tuple<ColumnWidthMode, double>
        {
            public ColumnWidthDefinition(ColumnWidthMode mode, double width)
                : base(mode, width)
            {
            }
            public ColumnWidthMode Mode
            {
                get
                {
                    return Item1;
                }
            }
            public double Width
            {
                get
                {
                    return Item2;
                }
            }
        }

        /// <summary>
        /// Subclasses report whether CurrentValue is valid; RefreshIsValid stores the result in
        /// IsValid and the message in InvalidMessage.
        /// </summary>
        protected abstract bool Validate(out string errorMessage);

        protected static Label CreateValueLabel()
        {
            return new Label
            {
                Margin = 7,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                LineBreakMode = LineBreakMode.TailTruncation,
                VerticalOptions = LayoutOptions.Center
            };
        }
        
        /// <summary>
        /// The label is hidden when the unit is null or blank; RefreshUnit later changes only Text,
        /// so this visibility stays as first set.
        /// </summary>
        protected static Label CreateUnitLabel(string unitStr)
        {
            return new Label
            {
                Text = unitStr,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                Margin = new Thickness(0, 7),
                VerticalOptions = LayoutOptions.Center,
                IsVisible = !string.IsNullOrWhiteSpace(unitStr)
            };
        }

        protected static Button CreateIconButton(ImageSource iconImage)
        {
            return new Button
            {
                ImageSource = iconImage,
                WidthRequest = 35,
                HeightRequest = 35,
                BackgroundColor = Color.Transparent,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Button))
            };
        }

        protected readonly AbstractEntityAdapter<T> _entityAdapter;
        protected readonly IEntityValidator _validator;

        bool _isEditable;
        /// <summary>
        /// The single container for all controls, returned by GetView and rearranged by the Draw
        /// methods.
        /// </summary>
        protected readonly Grid _view;
        double _previousViewWidth; // Guards against duplicate width change events
        /// <summary>
        /// Chosen per subclass; decides between separate rows, a percentage prompt column or a
        /// fixed value column.
        /// </summary>
        protected readonly ColumnWidthDefinition _columnWidthDefinition;
        /// <summary>
        /// Required marker; null when the adapter has no prompt.
        /// </summary>
        readonly Span _requiredSpan;
        readonly FormattedString _promptFormattedText;
        protected readonly Xamarin.Forms.Label _promptLabel;
        protected readonly Label _valueLabel;
        /// <summary>
        /// Either the prompt label or a stack of icon plus label; null when the adapter has no
        /// prompt, which is what HasPrompt tests.
        /// </summary>
        protected readonly View _promptCell;
        /// <summary>
        /// Set by subclasses through SetValueEntry and null until then; the Draw methods skip it
        /// while null.
        /// </summary>
        protected View _valueEntry;
        /// <summary>
        /// Whatever RefreshDetailRow last placed: the detail label, the difference label, a stack
        /// holding both, or a spacer BoxView.
        /// </summary>
        protected View _detailRow;
        protected readonly Label _unitLabel;
        protected readonly Button _clearButton;
        readonly Label _detailLabel;
        /// <summary>
        /// Created only when the adapter has ShowDifference set.
        /// </summary>
        readonly Label _differenceLabel;

        /// <summary>
        /// The grid starts at opacity 0 and stays hidden until RefreshColumnWidths has positioned
        /// the children once.
        /// </summary>
        protected AbstractEntityViewModel(AbstractEntityAdapter<T> entity, IEntityValidator validator, ColumnWidthDefinition columnWidth)
        {
            _entityAdapter = entity;
            _validator = validator;
            _columnWidthDefinition = columnWidth;
            _view = new Grid { ColumnSpacing = 0, RowSpacing = 0, Opacity = 0 };
            _view.PropertyChanged += View_PropertyChanged;

            // With a null prompt no prompt controls are built. An empty prompt still builds them
            // with the label hidden, and HasPrompt then returns true.
            if (_entityAdapter.Prompt != null)
            {
                _promptFormattedText = new FormattedString
                {
                    Spans = { new Span { Text = entity.Prompt + ": " } }
                };
                // Inserted at index 0 so the marker comes before the prompt text; its color
                // follows the DeleteTextColor resource.
                _requiredSpan = new Span { Text = "* " };
                _requiredSpan.SetDynamicResource(Span.TextColorProperty, "DeleteTextColor");
                _promptLabel = new Label
                {
                    FormattedText = _promptFormattedText,
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                    LineBreakMode = LineBreakMode.TailTruncation,
                    Margin = new Thickness(0, 3, 0, 4),
                    VerticalOptions = LayoutOptions.Center,
                    IsVisible = !string.IsNullOrEmpty(entity.Prompt)
                };

                _promptCell = _promptLabel;
                // With HasValueNeeded the prompt cell becomes a horizontal stack of icon then
                // label; layout code positions _promptCell, not _promptLabel.
                if (_entityAdapter.HasValueNeeded)
                {
                    var promptStack = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 0 };
                    promptStack.Children.Add(new Image
                    {
                        Source = ValueNeededIcon,
                        Margin = new Thickness(0, 0, 6, 0),
                        VerticalOptions = LayoutOptions.Center
                    });
                    promptStack.Children.Add(_promptLabel);
                    _promptCell = promptStack;
                }

                // The initial marker depends only on Required; HandleValueChanged later removes or
                // restores it depending on whether a value exists.
                if (_entityAdapter.Required)
                {
                    _promptFormattedText.Spans.Insert(0, _requiredSpan);
                }
                _view.Children.Add(_promptCell);

            }

            _valueLabel = CreateValueLabel();
            _view.Children.Add(_valueLabel);

            _unitLabel = CreateUnitLabel(entity.UnitStr);
            _view.Children.Add(_unitLabel);

            // Created disabled and not yet in the grid; the IsEditable setter adds it only for
            // nullable entities.
            _clearButton = new Button
            {
                Text = "x",
                IsEnabled = false,
                FontSize = 20,
                BackgroundColor = Color.Transparent,
                Margin = new Thickness(0, -3, 0, -2),
                Padding = new Thickness(0, 0, 0, 3),
                HeightRequest = 35,
                WidthRequest = 40,
                VerticalOptions = LayoutOptions.Center
            };
            _clearButton.SetDynamicResource(Button.TextColorProperty, "DeleteTextColor");

            _detailLabel = new Label
            {
                Text = entity.Detail,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                Margin = new Thickness(0, 3),
                LineBreakMode = LineBreakMode.NoWrap,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            _detailLabel.SetDynamicResource(Button.TextColorProperty, "SecondaryTextColor");

            // When ShowDifference is off this label stays null, and SetDifference and
            // RefreshDetailRow never touch it.
            if (_entityAdapter.ShowDifference)
            {
                _differenceLabel = new Label
                {
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                    Margin = new Thickness(0, 3),
                    LineBreakMode = LineBreakMode.NoWrap,
                    HorizontalOptions = LayoutOptions.EndAndExpand
                };
                _differenceLabel.SetDynamicResource(Button.TextColorProperty, "SecondaryTextColor");
            }

            // Picks the initial detail row; the value entry is not in the grid until a subclass
            // calls SetValueEntry.
            RefreshDetailRow();
        }

        /// <summary>
        /// Starts valid until RefreshIsValid first runs Validate.
        /// </summary>
        public bool IsValid { get; private set; } = true;
        public string InvalidMessage { get; private set; }

        public virtual void Dispose()
        {
        }

        /// <summary>
        /// By default any non-empty CurrentValue counts as a raw value. The result drives the
        /// required marker, the clear button and the dirty check.
        /// </summary>
        public virtual bool HasRawValue()
        {
            return !string.IsNullOrEmpty(CurrentValue);
        }

        /// <summary>
        /// Only the text is updated; the visibility chosen at construction is not re-evaluated.
        /// </summary>
        public void RefreshUnit()
        {
            _unitLabel.Text = _entityAdapter.UnitStr;
        }

        /// <summary>
        /// Re-reads Detail and rebuilds the detail row, since the kind of row depends on whether
        /// the detail is empty.
        /// </summary>
        public void RefreshDetail()
        {
            SetDetailText(_entityAdapter.Detail);
            RefreshDetailRow();
        }

        protected bool HasPrompt()
        {
            return _promptCell != null;
        }

        protected void SetDetailText(string detailText)
        {
            _detailLabel.Text = detailText;
        }

        /// <summary>
        /// Assigning IsEditable is what inserts the entry into the grid and removes the value
        /// label, so _valueEntry must be set first.
        /// </summary>
        protected virtual void SetValueEntry(View valueEntry)
        {
            _valueEntry = valueEntry;
            IsEditable = _entityAdapter.IsEditable;
        }

        /// <summary>
        /// Count of open compound changes; every read and update goes through
        /// _compoundValueChangeLock.
        /// </summary>
        private volatile int _compoundValueChangeCount;
        private readonly object _compoundValueChangeLock = new object();
        /// <summary>
        /// Entry point subclasses call after CurrentValue changes. It returns early while any
        /// compound change is open, and the lock is released before the refresh runs.
        /// </summary>
        public void ValueChanged()
        {
            lock (_compoundValueChangeLock)
            {
                if (_compoundValueChangeCount > 0) return;
            }
            HandleValueChanged();
        }

        /// <summary>
        /// Order matters: validity is refreshed before the message is sent and before the value
        /// label color, which reads IsValid, is chosen.
        /// </summary>
        protected virtual void HandleValueChanged()
        {
            RefreshIsDirty();
            var hasRawValue = HasRawValue();
            if (HasPrompt())
            {
                // The marker is removed when the entity is not required or already has a value;
                // removing an absent span has no effect.
                if (!_entityAdapter.Required || hasRawValue)
                {
                    _promptFormattedText.Spans.Remove(_requiredSpan);
                }
                else if (_entityAdapter.Required && _promptFormattedText.Spans.Count < 2)
                {
                    _promptFormattedText.Spans.Insert(0, _requiredSpan);
                }
            }

            SetClearButtonIsEnabled(hasRawValue);
            RefreshIsValid();
            // Pushes the current value into the bindable property so bound targets are notified.
            SetValue(CurrentValueProperty, CurrentValue);
            MessagingCenter.Send(this, EntityValueChanged);
            _valueLabel.SetDynamicResource(Label.TextColorProperty, IsValid ? "TextColor" : "ErrorColor");
        }

        protected void RefreshIsValid()
        {
            IsValid = Validate(out var message);
            InvalidMessage = message;
        }

        /// <summary>
        /// Each call must be paired with CompleteCompoundValueChange. Example: Start, Start,
        /// Complete (count 1, refresh suppressed), Complete (count 0, HandleValueChanged runs
        /// once).
        /// </summary>
        protected void StartCompoundValueChange()
        {
            lock (_compoundValueChangeLock)
            {
                _compoundValueChangeCount += 1;
            }
        }

        protected void CompleteCompoundValueChange()
        {
            lock (_compoundValueChangeLock)
            {
                // The count never drops below zero, so an extra Complete just triggers an
                // unsuppressed ValueChanged.
                if (_compoundValueChangeCount > 0) _compoundValueChangeCount -= 1;
            }
            ValueChanged();
        }

        public abstract string CurrentValue { get; set; }

        protected void RefreshIsDirty()
        {
            IsDirty = CheckIsDirty();
        }

        /// <summary>
        /// With no stored value, any raw value entered makes the entity dirty; otherwise it is a
        /// plain string comparison. Stored "5" and current "5.0" count as dirty, and stored null
        /// with current "" does not.
        /// </summary>
        protected virtual bool CheckIsDirty()
        {
            return string.IsNullOrEmpty(_entityAdapter.Value)
                ? HasRawValue()
                : _entityAdapter.Value != CurrentValue;
        }

        public T Entity => _entityAdapter.Entity;

        public bool IsDirty
        {
            get
            {
                return (bool)GetValue(IsDirtyProperty);
            }
            private set
            {
                SetValue(IsDirtyProperty, value);
            }
        }

        public bool IsEditable
        {
            get { return _isEditable; }
            // True removes the value label and adds the entry, plus the clear button and its
            // handler for nullable entities. False reverses this, detaching the handler and
            // removing the button.
            set
            {
                _isEditable = value;

                if (value)
                {
                    _view.Children.Remove(_valueLabel);
                    _view.Children.Add(_valueEntry);

                    if (_entityAdapter.IsNullable)
                    {
                        _clearButton.Clicked += ClearButton_Clicked;
                        _view.Children.Add(_clearButton);
                    }
                }
                else
                {
                    _view.Children.Add(_valueLabel);
                    _view.Children.Remove(_valueEntry);

                    _clearButton.Clicked -= ClearButton_Clicked;
                    _view.Children.Remove(_clearButton);
                }
            }
        }

        protected void SetClearButtonIsEnabled(bool isEnabled)
        {
            _clearButton.IsEnabled = isEnabled;
        }

        /// <summary>
        /// No-op when differences are not shown; a null difference is displayed as "N/A".
        /// </summary>
        protected void SetDifference(string difference)
        {
            if (!_entityAdapter.ShowDifference) return;
            
            _differenceLabel.Text = "Difference: " + (difference ?? "N/A");
        }

        /// <summary>
        /// Each Width change queues RefreshColumnWidths on the main thread, and repeated equal
        /// widths are filtered there by _previousViewWidth.
        /// </summary>
        private async void View_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (VisualElement.WidthProperty.PropertyName.Equals(e.PropertyName))
            {
                await Task.Run(() => Device.BeginInvokeOnMainThread(RefreshColumnWidths));
            }
        }

        /// <summary>
        /// Four cases: detail and difference use a horizontal stack, detail alone the detail label,
        /// difference alone the difference label, and neither a 3-high spacer. The row is replaced
        /// only when its kind differs, so repeated calls do not add it again.
        /// </summary>
        private void RefreshDetailRow()
        {
            var hasDetail = !string.IsNullOrEmpty(_entityAdapter.Detail);
            var showDifference = _entityAdapter.ShowDifference;
            if (hasDetail && showDifference)
            {
                if (!(_detailRow is StackLayout))
                {
                    if (_detailRow != null) _view.Children.Remove(_detailRow);
                    _detailRow = new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            _detailLabel,
                            _differenceLabel
                        }
                    };
                    _view.Children.Add(_detailRow);
                }
                return;
            }

            if (hasDetail)
            {
                if (_detailRow != _detailLabel)
                {
                    if (_detailRow != null) _view.Children.Remove(_detailRow);
                    _detailRow = _detailLabel;
                    _view.Children.Add(_detailRow);
                }
                return;
            }

            if (showDifference)
            {
                if (_detailRow != _differenceLabel)
                {
                    if (_detailRow != null) _view.Children.Remove(_detailRow);
                    _detailRow = _differenceLabel;
                    _view.Children.Add(_detailRow);
                }
                return;
            }

            if (!(_detailRow is BoxView))
            {
                if (_detailRow != null) _view.Children.Remove(_detailRow);
                _detailRow = new BoxView { HeightRequest = 3 };
                _view.Children.Add(_detailRow);
            }
        }

        /// <summary>
        /// Snapshots and clears the children, rebuilds row and column definitions and attached
        /// positions, then re-adds the children in their old order.
        /// </summary>
        private void RefreshColumnWidths()
        {
            var newWidth = _view.Width;
            if (_previousViewWidth == newWidth) return;
            _previousViewWidth = newWidth;

            var existingRows = new System.Collections.Generic.List<View>(_view.Children);
            _view.Children.Clear();

            // Example: a shared-row definition on a 380-wide grid still draws separate rows, while
            // the same definition on a 600-wide grid draws the shared row.
            if (_columnWidthDefinition.Mode == ColumnWidthMode.SeparateRows || newWidth <= MinWidthForSharedPromptValueRow)
            {
                DrawSeparateLabelValueRows();
            }
            else
            {
                DrawSharedLabelValueRow();
            }

            foreach (var row in existingRows)
                _view.Children.Add(row);

            // The first completed layout reveals the grid hidden since construction.
            _view.Opacity = 1;
        }

        /// <summary>
        /// Separate-rows layout: the prompt keeps the default row 0 and spans all three columns,
        /// the value label or entry sits at row 1 column 0, the unit at column 1, the clear button
        /// at column 2, and the detail row at row 2.
        /// </summary>
        protected virtual void DrawSeparateLabelValueRows()
        {
            // Prompt
            // Value Unit Clear
            // Detail
            _view.RowDefinitions.Clear();
            _view.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _view.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            if (HasPrompt())
            {
                _view.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            _view.ColumnDefinitions.Clear();
            _view.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star, });
            _view.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, });
            _view.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, });

            if (HasPrompt())
            {
                Grid.SetColumnSpan(_promptCell, 3);
            }
            Grid.SetRow(_valueLabel, 1);
            Grid.SetColumn(_valueLabel, 0);
            if (_valueEntry != null)
            {
                Grid.SetRow(_valueEntry, 1);
                Grid.SetColumn(_valueEntry, 0);
            }
            Grid.SetRow(_unitLabel, 1);
            Grid.SetColumn(_unitLabel, 1);
            Grid.SetRow(_clearButton, 1);
            Grid.SetColumn(_clearButton, 2);
            Grid.SetRow(_detailRow, 2);
            Grid.SetColumnSpan(_detailRow, 3);
            _view.Padding = new Thickness(0, 6, 0, 5);
        }

        /// <summary>
        /// Shared-row layout: the prompt stays in column 0 spanning one column, the value sits in
        /// column 1, the unit in column 2 and the clear button in column 3, all on row 0. With a
        /// prompt the detail row goes to row 1 spanning all four columns.
        /// </summary>
        protected virtual void DrawSharedLabelValueRow()
        {
            // Prompt() Value Unit Clear
            //          Detail
            _view.RowDefinitions.Clear();
            _view.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            if (HasPrompt())
            {
                _view.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            // SeparateRows never reaches here, since RefreshColumnWidths routes it to
            // DrawSeparateLabelValueRows; FixedValueWidth reads the width as an absolute value
            // column size.
            if (_columnWidthDefinition.Mode == ColumnWidthMode.PercentagePromptWidth)
            {
                SetPercentagePromptColumnWidth(_columnWidthDefinition.Width);
            }
            else if (_columnWidthDefinition.Mode == ColumnWidthMode.FixedValueWidth)
            {
                SetFixedValueColumnWidth(_columnWidthDefinition.Width);
            }

            if (HasPrompt())
            {
                Grid.SetColumnSpan(_promptCell, 1);
            }
            Grid.SetRow(_valueLabel, 0);
            Grid.SetColumn(_valueLabel, 1);
            if (_valueEntry != null)
            {
                Grid.SetRow(_valueEntry, 0);
                Grid.SetColumn(_valueEntry, 1);
            }
            Grid.SetRow(_unitLabel, 0);
            Grid.SetColumn(_unitLabel, 2);
            Grid.SetRow(_clearButton, 0);
            Grid.SetColumn(_clearButton, 3);
            Grid.SetRow(_detailRow, HasPrompt() ? 1 : 0);
            Grid.SetColumnSpan(_detailRow, HasPrompt() ? 4 : 1);
            _view.Padding = new Thickness(0, 0, 0, 5);
        }

        /// <summary>
        /// The prompt column gets an absolute size equal to the fraction times the current width:
        /// 0.4 × 600 = 240. If the product is negative the existing column definitions are left
        /// unchanged.
        /// </summary>
        private void SetPercentagePromptColumnWidth(double promptColumnWidthPercentage)
        {
            var viewWidth = _view.Width;
            var promptWidth = promptColumnWidthPercentage * viewWidth;
            if (promptWidth < 0) return;

            _view.ColumnDefinitions.Clear();
            _view.ColumnDefinitions.Add(new ColumnDefinition { Width = (GridLength)promptWidth });
            _view.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            _view.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _view.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        }

        private void SetFixedValueColumnWidth(double valueColumnWidth)
        {
            _view.ColumnDefinitions.Clear();
            _view.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            // The double converts implicitly to an absolute GridLength, while the prompt column
            // takes the remaining star space.
            _view.ColumnDefinitions.Add(new ColumnDefinition { Width = valueColumnWidth });
            _view.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _view.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        }

        /// <summary>
        /// Clears the value through the subclass's CurrentValue setter and disables the button
        /// right away, since no value is left to clear.
        /// </summary>
        private void ClearButton_Clicked(object sender, System.EventArgs e)
        {
            CurrentValue = null;
            _clearButton.IsEnabled = false;
        }

        /// <summary>
        /// Returns the same grid instance on every call.
        /// </summary>
        public View GetView()
        {
            return _view;
        }
    }
}
