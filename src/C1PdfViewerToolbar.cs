/*
 * Connects the template parts of a toolbar to a C1PdfViewer in both directions. OnApplyTemplate
 * looks up optional named parts and wires each one so that user input drives the Viewer: page
 * jumps, zoom or view mode, find text and the view toggle buttons. When the Viewer property
 * changes, OnViewerChanged moves the event subscriptions from the old viewer to the new one. Those
 * events then refresh the zoom combo, the toggle states, the two-page button and the FindResults
 * text. ZoomTypeConverter turns zoom items into display values for the editable combo and parses
 * typed percentages back into zoom factors.
 */
namespace C1.Silverlight.PdfViewer
{
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Interop;
    using System.Windows.Media.Animation;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Windows.Data;
    using System.Windows.Markup;

    internal class ZoomTypeConverter : TypeConverter
    {
        /// <summary>
        /// Maps each display value produced by ConvertTo back to the item it came from. One
        /// converter is created per zoom combo in InitializeZoomPart.
        /// </summary>
        private Dictionary<object, object> _cache = new Dictionary<object, object>();

        /// <summary>
        /// Formatting is delegated to PdfZoomConverter. Only non-null results are cached and
        /// returned; a null value or result yields null.
        /// </summary>
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (value != null)
            {
                var zoomConverter = new PdfZoomConverter();
                var zoom = zoomConverter.Convert(value, destinationType, null, null);
                if (zoom != null)
                {
                    _cache[zoom] = value;
                    return zoom;
                }
            }
            return null;
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value != null)
            {
                // A cache hit returns the item for which ConvertTo produced this exact display
                // value, so text shown for a ViewMode item converts back to that ViewMode instead
                // of a number.
                var text = value.ToString().Trim();

                object result;
                if (_cache.TryGetValue(text, out result))
                {
                    return result;
                }

                // A single trailing percent sign is optional, so "150%" and "150" both reach the
                // parser as "150".
                if (text.EndsWith("%"))
                {
                    text = text.Substring(0, text.Length - 1);
                }

                int percent;
                // NumberStyles.None accepts only plain digits, with no sign, decimal point or
                // thousands separator. "150" gives 1.5, while "12.5" or "-50" fail the parse.
                if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out percent))
                {
                    return percent / 100.0;
                }
            }
            // Null or unparsable input falls back to a zoom factor of 1.0.
            return 1.0;
        }
    }

    // Summary:
    //     EventArgs carrying a TextBlock that has been added.
    public class TextBlockAddedEventArgs : EventArgs
    {
        /// <summary>
        /// The constructor is internal, so only this assembly creates these args; TextBlock is
        /// filled in afterwards through its internal setter.
        /// </summary>
        internal TextBlockAddedEventArgs() { }

        // Summary:
        //     The TextBlock that has been added.
        public TextBlock TextBlock { get; internal set; }
    }

    // Summary:
    //     The PdfViewerToolbar control helps user to control the C1PdfViewer control.
    [TemplatePart(Name = OnePageElementName, Type = typeof(ToggleButton))]
    [TemplatePart(Name = TwoPagesElementName, Type = typeof(ToggleButton))]
    [TemplatePart(Name = PageNumberElementName, Type = typeof(TextBox))]
    [TemplatePart(Name = ZoomElementName, Type = typeof(C1ComboBox))]
    [TemplatePart(Name = FindElementName, Type = typeof(TextBox))]
    [TemplatePart(Name = FitWidthElementName, Type = typeof(ToggleButton))]
    public class C1PdfViewerToolbar : Control
    {
        /// <summary>
        /// These names must match the names of the elements in the control template;
        /// OnApplyTemplate looks up each part by them.
        /// </summary>
        internal const string PageNumberElementName = "PageNumber";
        internal const string ZoomElementName = "Zoom";
        internal const string FindElementName = "Find";
        internal const string FitWidthElementName = "FitWidth";
        internal const string OnePageElementName = "OnePage";
        internal const string TwoPagesElementName = "TwoPages";

        // Flag indicating whether the template parts have been applied and event handlers attached.
        internal bool _isLoaded;

        internal TextBox _elementPageNumber;
        internal C1ComboBox _elementZoom;
        internal TextBox _elementFind;
        internal ToggleButton _elementFitWidth;
        internal ToggleButton _elementOnePage;
        internal ToggleButton _elementTwoPages;

        // Summary:
        //     Represents the dependency property for the Viewer property.
        public static readonly DependencyProperty ViewerProperty = DependencyProperty.Register(
            "Viewer", typeof(C1PdfViewer), typeof(C1PdfViewerToolbar), new PropertyMetadata(OnViewerPropertyChanged));

        /// <summary>
        /// Only the previous viewer is passed in; the new one is read from the Viewer property,
        /// which already holds the new value when this runs.
        /// </summary>
        private void OnViewerChanged(C1PdfViewer old)
        {
            if (old != null)
            {
                // Detaching from the old viewer stops its events from updating this toolbar after
                // it has been replaced.
                old.ZoomChanged -= Viewer_ZoomChanged;
                old.IsFlowingChanged -= Viewer_IsFlowingChanged;
                old.ViewModeChanged -= Viewer_ViewModeChanged;

                old.FindCountChanged -= Viewer_FindCountChanged;
                old.FindTextChanged -= Viewer_FindTextChanged;
                old.FindNumberChanged -= Viewer_FindNumberChanged;

                old.PageCountChanged -= Viewer_PageCountChanged;
            }

            if (Viewer != null)
            {
                Viewer.ZoomChanged += Viewer_ZoomChanged;
                Viewer.IsFlowingChanged += Viewer_IsFlowingChanged;
                Viewer.ViewModeChanged += Viewer_ViewModeChanged;

                Viewer.FindCountChanged += Viewer_FindCountChanged;
                Viewer.FindTextChanged += Viewer_FindTextChanged;
                Viewer.FindNumberChanged += Viewer_FindNumberChanged;

                Viewer.PageCountChanged += Viewer_PageCountChanged;

                // The two-page button and the zoom list depend on page count and flow mode, so
                // they are synced with the new viewer right away.
                UpdateTwoPageButton();
                UpdateZoomCombo();
            }
        }

        /// <summary>
        /// A change in page count can enable or disable two-page mode, which affects both the
        /// button and whether the zoom list offers TwoPages.
        /// </summary>
        void Viewer_PageCountChanged(object sender, PropertyChangedEventArgs<int> e)
        {
            UpdateTwoPageButton();
            UpdateZoomCombo();
        }

        void Viewer_FindNumberChanged(object sender, PropertyChangedEventArgs<int> e)
        {
            UpdateFindResults();
        }

        void Viewer_FindTextChanged(object sender, PropertyChangedEventArgs<string> e)
        {
            UpdateFindResults();
        }

        void Viewer_FindCountChanged(object sender, PropertyChangedEventArgs<int> e)
        {
            UpdateFindResults();
        }

        void Viewer_ViewModeChanged(object sender, PropertyChangedEventArgs<ViewMode> e)
        {
            UpdateZoomCombo();
            UpdateViewToggles();
        }

        void Viewer_IsFlowingChanged(object sender, PropertyChangedEventArgs<bool> e)
        {
            UpdateZoomCombo();
        }

        void Viewer_ZoomChanged(object sender, PropertyChangedEventArgs<double> e)
        {
            UpdateZoomCombo();
        }

        private void InitializePageNumberPart()
        {
            // Pressing Enter jumps to the typed page. Text that does not parse as an integer is
            // ignored.
            _elementPageNumber.KeyDown += (s, e) =>
            {
                if (Viewer == null) return;
                if (e.Key == Key.Enter)
                {
                    int pageNumber;
                    if (int.TryParse(_elementPageNumber.Text, out pageNumber))
                    {
                        Viewer.GoToPage(pageNumber);
                    }
                }
            };

            // The box shows Viewer.PageNumber formatted as an integer.
            var binding = new Binding { StringFormat = "{0:d}" }.From(this, root => root.Viewer.PageNumber);
            _elementPageNumber.SetBinding(TextBox.TextProperty, binding);
            // Setting the binding again on LostFocus reloads the current page number from the
            // viewer, so a number typed without pressing Enter is replaced when focus leaves.
            _elementPageNumber.LostFocus += (a, b) => _elementPageNumber.SetBinding(TextBox.TextProperty, binding);
            _elementPageNumber.GotFocus += (a, b) => _elementPageNumber.SelectAll();
        }

        private void InitializeZoomPart()
        {
            _elementZoom.IsEditable = true;
            // The combo is editable, so typed text goes through ZoomTypeConverter and becomes a
            // double factor, or a cached ViewMode item.
            _elementZoom.ItemConverter = new ZoomTypeConverter();
            // Selected items are either double zoom factors or ViewMode values from the lists
            // built by UpdateZoomCombo; any other value is ignored.
            _elementZoom.SelectedItemChanged += (a, b) =>
            {
                if (Viewer == null) return;
                object value = _elementZoom.SelectedItem;
                if (value is double)
                {
                    // The mode is set to Normal before the zoom is written, so a chosen percentage
                    // also leaves any fit or page mode.
                    Viewer.ViewMode = ViewMode.Normal;
                    Viewer.Zoom = (double)value;
                }
                else if (value is ViewMode)
                {
                    Viewer.ViewMode = (ViewMode)value;
                }
            };
            // If no viewer is assigned yet, this returns without filling the list.
            UpdateZoomCombo();
        }

        private void InitializeFindPart()
        {
            // Enter moves to the next match of the current find text.
            _elementFind.KeyDown += (s, e) =>
            {
                if (Viewer == null) return;
                if (e.Key == Key.Enter)
                {
                    Viewer.FindNext();
                }
            };
            // The find text is passed to the viewer on every edit, not only when Enter is pressed.
            _elementFind.TextChanged += (s, e) =>
            {
                if (Viewer == null) return;
                Viewer.FindText = _elementFind.Text;
            };
            _elementFind.GotFocus += (a, b) => _elementFind.SelectAll();
        }

        /// <summary>
        /// This toggle and the two below share one pattern: checking a button selects its mode, and
        /// unchecking it returns to Normal. UpdateViewToggles keeps the check states in line when
        /// the mode changes from elsewhere.
        /// </summary>
        private void InitializeFitWidthPart()
        {
            _elementFitWidth.Click += (a, b) =>
            {
                if (Viewer != null)
                    Viewer.ViewMode = _elementFitWidth.IsChecked == true ? ViewMode.FitWidth : ViewMode.Normal;
            };
        }

        private void InitializeOnePagePart()
        {
            _elementOnePage.Click += (a, b) =>
                {
                    if (Viewer != null)
                        Viewer.ViewMode = _elementOnePage.IsChecked == true ? ViewMode.OnePage : ViewMode.Normal;
                };
        }

        private void InitializeTwoPagesPart()
        {
            _elementTwoPages.Click += (a, b) =>
                {
                    if (Viewer != null)
                        Viewer.ViewMode = _elementTwoPages.IsChecked == true ? ViewMode.TwoPages : ViewMode.Normal;
                };
            UpdateTwoPageButton();
        }

        /// <summary>
        /// These preset zoom factors appear in the zoom list in both flowing and non-flowing modes.
        /// </summary>
        private double[] FixedZooms
        {
            get
            {
                return C1PdfViewer.FixedZooms;
            }
        }

        /// <summary>
        /// In flowing mode the list holds only preset zooms. Otherwise it holds FitWidth, OnePage,
        /// TwoPages (only when there is more than one page) and then the presets. The list is
        /// rebuilt only when its content no longer matches. For example, going from one page to
        /// three while not flowing leaves TwoPages missing while PageCount is above 1, so the list
        /// is rebuilt. A plain zoom change keeps the current items and only changes the selection.
        /// </summary>
        private void UpdateZoomCombo()
        {
            if (Viewer == null || _elementZoom == null) return;
            // An empty list, or one that still contains FitWidth, means the non-flowing list is
            // showing and must be replaced.
            if (Viewer.IsFlowing && (_elementZoom.Items.Count == 0 || _elementZoom.Items.Contains(ViewMode.FitWidth)))
            {
                _elementZoom.ItemsSource = FixedZooms.Cast<object>();
            }
            else if (!Viewer.IsFlowing && (!_elementZoom.Items.Contains(ViewMode.FitWidth) || _elementZoom.Items.Contains(ViewMode.TwoPages) != Viewer.PageCount > 1))
            {
                // This branch runs when the list lacks FitWidth, including when it is empty, or
                // when having TwoPages no longer matches PageCount being above 1.
                var values = new List<object>();
                values.Add(ViewMode.FitWidth);
                values.Add(ViewMode.OnePage);
                if (Viewer.PageCount > 1)
                    values.Add(ViewMode.TwoPages);
                values.AddRange(FixedZooms.Cast<object>());
                _elementZoom.ItemsSource = values;
            }
            // The numeric zoom is selected in Normal mode and always while flowing, because the
            // flowing list has no ViewMode items. In the other modes the matching ViewMode item is
            // selected.
            if (Viewer.ViewMode == ViewMode.Normal || Viewer.IsFlowing)
                _elementZoom.SelectedItem = Viewer.Zoom;
            else
                _elementZoom.SelectedItem = Viewer.ViewMode;
        }

        /// <summary>
        /// The result is empty with no viewer or no find text, "0" when nothing matched, and
        /// otherwise the localized format filled with FindNumber and then FindCount, such as match
        /// 3 of 12.
        /// </summary>
        private void UpdateFindResults()
        {
            if (Viewer == null || String.IsNullOrEmpty(Viewer.FindText))
                FindResults = "";
            else if (Viewer.FindCount == 0)
                FindResults = "0";
            else
                FindResults = string.Format(PdfViewer.Resources.C1_Silverlight_PdfViewer.FindResults, Viewer.FindNumber, Viewer.FindCount);
        }

        /// <summary>
        /// At most one toggle ends up checked: the one whose mode equals Viewer.ViewMode. In Normal
        /// mode all three are cleared.
        /// </summary>
        private void UpdateViewToggles()
        {
            if (Viewer == null)
            {
                return;
            }
            if (_elementFitWidth != null)
            {
                _elementFitWidth.IsChecked = Viewer.ViewMode == ViewMode.FitWidth;
            }
            if (_elementOnePage != null)
            {
                _elementOnePage.IsChecked = Viewer.ViewMode == ViewMode.OnePage;
            }
            if (_elementTwoPages != null)
            {
                _elementTwoPages.IsChecked = Viewer.ViewMode == ViewMode.TwoPages;
            }
        }

        /// <summary>
        /// Two-page mode is offered only for documents with more than one page. This is called from
        /// part setup, a viewer change and a page count change.
        /// </summary>
        private void UpdateTwoPageButton()
        {
            if (_elementTwoPages != null && Viewer != null)
            {
                _elementTwoPages.IsEnabled = Viewer.PageCount > 1;
            }
        }

        #region Public Properties

        // Summary:
        //     Gets or sets the viewer of the toolbar.
        public C1PdfViewer Viewer
        {
            get { return (C1PdfViewer)GetValue(ViewerProperty); }
            set { SetValue(ViewerProperty, value); }
        }
        private static void OnViewerPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var source = d as C1PdfViewerToolbar;
            var old = (C1PdfViewer)e.OldValue;
            source.OnViewerChanged(old);
        }

        // Summary:
        //     Represents the dependency property for the FindResults property
        public static readonly DependencyProperty FindResultsProperty = DependencyProperty.Register(
            "FindResults", typeof(string), typeof(C1PdfViewerToolbar), null);

        // Summary:
        //     The find results.
        public string FindResults
        {
            get { return (string)GetValue(FindResultsProperty); }
            private set { SetValue(FindResultsProperty, value); }
        }

        #endregion

        // Summary:
        //     Initializes a new instance of the C1.Silverlight.PdfViewer.C1PdfViewerToolbar
        //     class.
        public C1PdfViewerToolbar()
        {
            DefaultStyleKey = typeof(C1PdfViewerToolbar);
        }

        // Summary:
        //     Builds the visual tree for the C1.Silverlight.PdfViewer.C1PdfViewerToolbar
        //     control when a new template is applied.
        public override void OnApplyTemplate()
        {
            // VerifyTemplateChild appends to errors. Every part is looked up with required set to
            // false, and each part found is wired at once, so a missing part only leaves its
            // feature unwired.
            string errors = string.Empty;
            base.OnApplyTemplate();
            // _isLoaded is set before the parts are wired and reset below if any template error
            // was recorded.
            _isLoaded = true;

            _elementPageNumber = GetTemplateChild<TextBox>(PageNumberElementName, false, ref errors);
            if (_elementPageNumber != null)
            {
                InitializePageNumberPart();
            }
            _elementZoom = GetTemplateChild<C1ComboBox>(ZoomElementName, false, ref errors);
            if (_elementZoom != null)
            {
                InitializeZoomPart();
            }
            _elementFind = GetTemplateChild<TextBox>(FindElementName, false, ref errors);
            if (_elementFind != null)
            {
                InitializeFindPart();
            }
            _elementFitWidth = GetTemplateChild<ToggleButton>(FitWidthElementName, false, ref errors);
            if (_elementFitWidth != null)
            {
                InitializeFitWidthPart();
            }
            _elementOnePage = GetTemplateChild<ToggleButton>(OnePageElementName, false, ref errors);
            if (_elementOnePage != null)
            {
                InitializeOnePagePart();
            }
            _elementTwoPages = GetTemplateChild<ToggleButton>(TwoPagesElementName, false, ref errors);
            if (_elementTwoPages != null)
            {
                InitializeTwoPagesPart();
            }

            // Report error if something with the template wasn't right, only if not in design mode.
            if (!string.IsNullOrEmpty(errors))
            {
                _isLoaded = false;
                // In design mode template errors are swallowed so the designer can still render;
                // at run time they raise an exception.
                if (!DesignerProperties.GetIsInDesignMode(this))
                {
                    throw new InvalidOperationException(
                        string.Format(CultureInfo.InvariantCulture, "Template cannot be applied to C1PdfViewerToolbar.\nDetails: {0}", errors));
                }
            }
        }

        /// <summary>
        /// The untyped lookup result is checked against T, then cast with as, so a part of the
        /// wrong type comes back as null.
        /// </summary>
        private T GetTemplateChild<T>(string childName, bool required, ref string errors) where T : class
        {
            var result = GetTemplateChild(childName);
            ApplyTemplateHelper.VerifyTemplateChild(typeof(T), "template part", childName, result, required, ref errors);
            return result as T;
        }

        /// <summary>
        /// The resource is looked up in the resources of the given root element rather than among
        /// template parts, and is checked and cast the same way.
        /// </summary>
        private static T GetTemplateChildResource<T>(FrameworkElement root, string resourceName, bool required, ref string errors) where T : class
        {
            var result = root.Resources[resourceName];
            ApplyTemplateHelper.VerifyTemplateChild(typeof(T), "resource", resourceName, result, required, ref errors);
            return result as T;
        }

        private static Storyboard GetTemplateChildResource(FrameworkElement root, string resourceName, bool required, ref string errors)
        {
            return GetTemplateChildResource<Storyboard>(root, resourceName, required, ref errors);
        }
    }
}
