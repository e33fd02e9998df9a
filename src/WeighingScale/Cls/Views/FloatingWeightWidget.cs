/*
 * Shows live scale readings in a small borderless, always-on-top WPF window that keeps at most one
 * instance in a static field. The static ShowWidget, ToggleWidget and RefreshTareButtons methods
 * run on the UI dispatcher and create, show, hide or refresh that instance. The constructor builds
 * the controls and subscribes to WeighingScaleManager's reading and connection events. Each event
 * is passed through the window's dispatcher into UpdateUI or the header text. Buttons forward
 * zero, tare, preset and billing actions to the manager. Closing the window unsubscribes those
 * handlers and clears the static instance, so the next show builds a fresh window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WeighingScale.Models;

namespace WeighingScale.Views
{
    /// <summary>
    /// A hidden window keeps its instance, its subscriptions and its live updates. Only closing it,
    /// by Escape or any other Close, drops them.
    /// </summary>
    public class FloatingWeightWidget : Window
    {
        /// <summary>
        /// The one shared widget. It is null before the first show and after OnClosed, and is
        /// written only inside dispatcher callbacks or OnClosed.
        /// </summary>
        private static FloatingWeightWidget _instance;

        // Header & Scale Status
        private TextBlock _txtHeaderStatus;

        // Smart Item Info Header Banner
        private Border _borderItemBanner;
        /// <summary>
        /// The sample texts set in BuildUI are never displayed. The banner starts collapsed, and
        /// UpdateUI overwrites name, PLU and pricing before making it visible.
        /// </summary>
        private TextBlock _txtItemName;
        private TextBlock _txtPLUCode;
        private TextBlock _txtItemPricing;

        // Weight Display
        private Border _badgeStatus;
        private TextBlock _txtStatusBadge;
        /// <summary>
        /// Holds the net weight formatted to three decimals, with _txtWeightUnit beside it showing
        /// the reading's unit.
        /// </summary>
        private TextBlock _txtWeightValue;
        private TextBlock _txtWeightUnit;

        // Tare Preset Buttons Container
        private StackPanel _panelTareButtons;

        /// <summary>
        /// Can be called from any thread, because the work runs through the application
        /// dispatcher's synchronous Invoke and the caller blocks until the window is shown. With no
        /// running Application or dispatcher, the call does nothing.
        /// </summary>
        public static void ShowWidget()
        {
            if (Application.Current != null && Application.Current.Dispatcher != null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // A new window is built when none exists or the stored one is not loaded. A
                    // hidden but still loaded window is reused, keeping its position and
                    // subscriptions.
                    if (_instance == null || !_instance.IsLoaded)
                    {
                        _instance = new FloatingWeightWidget();
                    }
                    _instance.Show();
                    // Activate brings the reused or new window to the foreground and gives it
                    // keyboard focus, so Escape reaches its KeyDown handler.
                    _instance.Activate();
                });
            }
        }

        /// <summary>
        /// Hides a visible widget and otherwise shows it, creating one if needed. Hiding keeps the
        /// instance, so the next toggle reuses it instead of rebuilding.
        /// </summary>
        public static void ToggleWidget()
        {
            if (Application.Current != null && Application.Current.Dispatcher != null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (_instance != null && _instance.IsVisible)
                    {
                        _instance.Hide();
                    }
                    else
                    {
                        // ShowWidget's own Invoke runs inline here, because this callback is
                        // already on the dispatcher thread.
                        ShowWidget();
                    }
                });
            }
        }

        /// <summary>
        /// True only when a widget exists and is currently shown. A hidden or closed widget reports
        /// false.
        /// </summary>
        public static bool IsWidgetVisible => _instance != null && _instance.IsVisible;

        /// <summary>
        /// Sets up the window, places it, wires dragging and Escape, and builds the controls. It
        /// then syncs the header and weight with the manager. BuildUI must run before the two sync
        /// calls, because they write to controls it creates.
        /// </summary>
        public FloatingWeightWidget()
        {
            Title = "Live Weighing Scale";
            Width = 410;
            Height = 215;
            // No window style plus transparency lets the rounded, shadowed card from BuildUI be
            // the whole visible window. With no title bar, the DragMove handlers below are the
            // only way to move it.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Topmost = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            FontFamily = new FontFamily("Segoe UI");

            // Position in bottom-right corner of main workspace
            var workArea = SystemParameters.WorkArea;
            // Places the widget 20 px from the right and 60 px from the bottom of the work area.
            // With a work area of right 1920 and bottom 1040, Left is 1920 − 410 − 20 = 1490 and
            // Top is 1040 − 215 − 60 = 765.
            Left = workArea.Right - Width - 20;
            Top = workArea.Bottom - Height - 60;

            // Dragging support (Mouse)
            MouseLeftButtonDown += (s, e) =>
            {
                // DragMove throws unless the left mouse button is down, so the press state is
                // checked first.
                if (e.ButtonState == MouseButtonState.Pressed)
                {
                    this.DragMove();
                }
            };

            // Dragging support (Touchscreen / Capacitive)
            TouchDown += (s, e) =>
            {
                // Touch uses the same DragMove, which throws when no left mouse press is active.
                // The empty catch lets such a touch end without moving the window.
                try
                {
                    this.DragMove();
                }
                catch { }
            };

            // Keyboard shortcuts inside floating window
            KeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    // Escape closes rather than hides, so OnClosed unsubscribes and the next
                    // ShowWidget creates a new window.
                    Close();
                }
            };

            BuildUI();
            // Sets the header from the current connection state. A missing manager counts as
            // disconnected, because the comparison with true fails on null. The handler's
            // dispatcher call runs inline, since this is already the UI thread.
            OnConnectionStateChanged(this, WeighingScaleManager.Instance?.IsConnected == true);

            // Subscribe to scale manager events
            if (WeighingScaleManager.Instance != null)
            {
                // These subscriptions are removed in OnClosed; until then the manager keeps
                // delivering readings and state changes to this window.
                WeighingScaleManager.Instance.ScaleReadingReceived += OnScaleReadingReceived;
                WeighingScaleManager.Instance.ConnectionStateChanged += OnConnectionStateChanged;
                // Paints the reading the manager already holds, so the display is not stuck on
                // defaults until the next event. A null reading leaves the defaults.
                UpdateUI(WeighingScaleManager.Instance.LatestReading);
            }
        }

        /// <summary>
        /// Builds a five-row layout inside a rounded card: header, item banner, weight, tare
        /// presets and action buttons. Only the weight row is star-sized, so it takes whatever
        /// height the four auto rows leave.
        /// </summary>
        private void BuildUI()
        {
            // Main Outer Card Border
            var mainBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(15, 23, 42)), // Slate 900
                CornerRadius = new CornerRadius(12),
                BorderBrush = new SolidColorBrush(Color.FromRgb(51, 65, 85)), // Slate 700
                BorderThickness = new Thickness(1.5),
                Margin = new Thickness(4),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 12,
                    ShadowDepth = 4,
                    Opacity = 0.5,
                    Color = Colors.Black
                }
            };

            var rootGrid = new Grid
            {
                Margin = new Thickness(14, 10, 14, 12)
            };
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Header & Status
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Item Banner
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // Weight display
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Tare Presets row
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Action Buttons

            // === 0. HEADER (Scale Port status & Settings) ===
            var headerGrid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            var leftHead = new StackPanel { Orientation = Orientation.Horizontal };
            leftHead.Children.Add(new TextBlock { Text = "⚖ ", FontSize = 14 });
            // This initial text is replaced by the constructor's OnConnectionStateChanged call,
            // which runs right after BuildUI.
            _txtHeaderStatus = new TextBlock
            {
                Text = "Scale: Connected (COM1)",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)), // Slate 400
                VerticalAlignment = VerticalAlignment.Center
            };
            leftHead.Children.Add(_txtHeaderStatus);
            // leftHead and rightHead share the header grid's single cell. rightHead's right
            // alignment keeps the gear at the far edge without column definitions.
            headerGrid.Children.Add(leftHead);

            // Right Header (Settings Gear)
            var rightHead = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };

            var btnSettings = new Button
            {
                Content = "⚙",
                Width = 28,
                Height = 28,
                FontSize = 14,
                Background = Brushes.Transparent,
                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                ToolTip = "Open Scale Settings"
            };
            btnSettings.Click += (s, e) =>
            {
                WeighingScaleSettingsWindow.ShowWindow();
            };
            rightHead.Children.Add(btnSettings);

            headerGrid.Children.Add(rightHead);
            Grid.SetRow(headerGrid, 0);
            rootGrid.Children.Add(headerGrid);

            // === 1. SMART ITEM INFO BANNER ===
            _borderItemBanner = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(30, 41, 59)), // Slate 800
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(0, 2, 0, 4),
                Visibility = Visibility.Collapsed // Shown only when item is scanned
            };
            // Name and PLU stack on the left, and the pricing block is right-aligned in the same
            // single cell.
            var itemGrid = new Grid();
            var leftItem = new StackPanel { Orientation = Orientation.Horizontal };
            _txtItemName = new TextBlock
            {
                Text = "🍎 Fresh Apples",
                FontWeight = FontWeights.Bold,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248)) // Light Blue
            };
            _txtPLUCode = new TextBlock
            {
                Text = "(PLU: 101)",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                Margin = new Thickness(6, 0, 0, 0)
            };
            leftItem.Children.Add(_txtItemName);
            leftItem.Children.Add(_txtPLUCode);
            itemGrid.Children.Add(leftItem);

            _txtItemPricing = new TextBlock
            {
                Text = "@ ₹100.00/kg • Total: ₹145.00",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(74, 222, 128)), // Green
                HorizontalAlignment = HorizontalAlignment.Right
            };
            itemGrid.Children.Add(_txtItemPricing);

            _borderItemBanner.Child = itemGrid;
            Grid.SetRow(_borderItemBanner, 1);
            rootGrid.Children.Add(_borderItemBanner);

            // === 2. WEIGHT & STATUS ROW ===
            var weightGrid = new Grid { Margin = new Thickness(0, 2, 0, 6) };
            // The auto column sizes to the badge. The star column takes the rest, and the value
            // stack is right-aligned within it.
            weightGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // Status badge
            weightGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // Weight text

            // Status Badge
            _badgeStatus = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(22, 101, 52)), // Dark Green
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 6, 10, 6),
                VerticalAlignment = VerticalAlignment.Center
            };
            _txtStatusBadge = new TextBlock
            {
                Text = "🟢 STABLE",
                FontWeight = FontWeights.Bold,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(74, 222, 128))
            };
            _badgeStatus.Child = _txtStatusBadge;
            Grid.SetColumn(_badgeStatus, 0);
            weightGrid.Children.Add(_badgeStatus);

            // Weight Numerical value & Unit
            var weightValueStack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Consolas is monospaced, so digit widths stay equal and the number does not shift
            // sideways as the weight changes.
            _txtWeightValue = new TextBlock
            {
                Text = "0.000",
                FontSize = 32,
                FontWeight = FontWeights.Bold,
                FontFamily = new FontFamily("Consolas"),
                Foreground = new SolidColorBrush(Color.FromRgb(248, 250, 252)) // Slate 50
            };
            weightValueStack.Children.Add(_txtWeightValue);

            _txtWeightUnit = new TextBlock
            {
                Text = "kg",
                FontSize = 17,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(4, 0, 0, 4)
            };
            weightValueStack.Children.Add(_txtWeightUnit);

            Grid.SetColumn(weightValueStack, 1);
            weightGrid.Children.Add(weightValueStack);

            Grid.SetRow(weightGrid, 2);
            rootGrid.Children.Add(weightGrid);

            // === 3. TARE PRESETS ROW ===
            var tarePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 2, 0, 8)
            };

            var tareLabel = new TextBlock
            {
                Text = "Tare:",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            };
            tarePanel.Children.Add(tareLabel);

            // Clear Button (Zero Tare)
            var btnClearTare = new Button
            {
                Content = "Clear",
                Height = 24,
                Padding = new Thickness(8, 0, 8, 0),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Background = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                Foreground = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
                BorderThickness = new Thickness(0),
                Margin = new Thickness(0, 0, 6, 0),
                Cursor = Cursors.Hand
            };
            btnClearTare.Click += (s, e) =>
            {
                WeighingScaleManager.Instance?.ClearTare();
            };

            // Scrollable container for dynamic tare presets
            var scrollTare = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // Created before PopulateTareButtons, because that method clears and fills this panel.
            _panelTareButtons = new StackPanel { Orientation = Orientation.Horizontal };
            // Presets are read once at build time; later changes to the preset list appear only
            // after RefreshTareButtons.
            PopulateTareButtons();
            // The horizontal bar is hidden and vertical scrolling is disabled, so many presets
            // overflow sideways inside a one-line row without a visible scrollbar.
            scrollTare.Content = _panelTareButtons;
            tarePanel.Children.Add(scrollTare);

            // Button for managing tare presets
            var btnManageTare = new Button
            {
                Content = "➕",
                Height = 24,
                Width = 24,
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Background = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                ToolTip = "Add / Manage Container Tare Presets",
                Margin = new Thickness(4, 0, 0, 0)
            };
            btnManageTare.Click += (s, e) =>
            {
                TarePresetsWindow.ShowWindow();
            };
            tarePanel.Children.Add(btnManageTare);

            Grid.SetRow(tarePanel, 3);
            rootGrid.Children.Add(tarePanel);

            // === 4. ACTION BUTTONS ===
            var actionGrid = new Grid();
            var leftActions = new StackPanel { Orientation = Orientation.Horizontal };

            var btnZero = new Button
            {
                Content = "0️⃣ Zero",
                Height = 36,
                Width = 72,
                Background = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                Foreground = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
                BorderThickness = new Thickness(0),
                Margin = new Thickness(0, 0, 6, 0),
                Cursor = Cursors.Hand
            };
            // Zero, Tare and Add to Bill all go through the manager instance and do nothing when
            // it is null.
            btnZero.Click += (s, e) =>
            {
                WeighingScaleManager.Instance?.ZeroScale();
            };
            leftActions.Children.Add(btnZero);

            var btnTare = new Button
            {
                Content = "⊞ Tare",
                Height = 36,
                Width = 72,
                Background = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                Foreground = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand
            };
            btnTare.Click += (s, e) =>
            {
                WeighingScaleManager.Instance?.TareScale();
            };
            leftActions.Children.Add(btnTare);

            actionGrid.Children.Add(leftActions);

            // Add to Bill Button
            var btnAddToBill = new Button
            {
                Content = "📥 Add to Bill (Enter)",
                Height = 36,
                Width = 170,
                HorizontalAlignment = HorizontalAlignment.Right,
                Background = new SolidColorBrush(Color.FromRgb(34, 197, 94)), // Green 500
                Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)), // Dark text
                FontWeight = FontWeights.Bold,
                FontSize = 12,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand
            };
            btnAddToBill.Click += (s, e) =>
            {
                WeighingScaleManager.Instance?.TriggerBillingInjection();
            };
            actionGrid.Children.Add(btnAddToBill);

            Grid.SetRow(actionGrid, 4);
            rootGrid.Children.Add(actionGrid);

            // The card becomes the window's content only after all five rows are added.
            mainBorder.Child = rootGrid;
            this.Content = mainBorder;
        }

        /// <summary>
        /// Rebuilds the preset buttons on an existing widget, shown or hidden, and blocks the
        /// caller until the rebuild finishes. With no widget it does nothing; a newly built widget
        /// reads the presets itself in BuildUI.
        /// </summary>
        public static void RefreshTareButtons()
        {
            if (_instance != null)
            {
                _instance.Dispatcher.Invoke(() =>
                {
                    _instance.PopulateTareButtons();
                });
            }
        }

        /// <summary>
        /// Creates one button per preset, in list order. Clearing first keeps repeated calls from
        /// duplicating buttons.
        /// </summary>
        private void PopulateTareButtons()
        {
            _panelTareButtons.Children.Clear();
            // Prefers the running manager's config and falls back to ScaleConfig.Load when no
            // manager exists.
            var config = WeighingScaleManager.Instance?.Config ?? ScaleConfig.Load();
            // A null preset list leaves the panel empty, so only the label and the add button
            // show.
            if (config.TarePresets != null)
            {
                foreach (var preset in config.TarePresets)
                {
                    // For a preset with TareGrams 250 and TareKg 0.25, the tooltip reads "Tare:
                    // 250g (0.250 kg)". The Tag carries the preset, so the click handler reads it
                    // from the sender rather than a captured variable.
                    var btn = new Button
                    {
                        Content = preset.Name,
                        Tag = preset,
                        Height = 24,
                        Padding = new Thickness(8, 0, 8, 0),
                        FontSize = 11,
                        Margin = new Thickness(0, 0, 6, 0),
                        Background = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
                        Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248)),
                        BorderThickness = new Thickness(0),
                        Cursor = Cursors.Hand,
                        ToolTip = $"Tare: {preset.TareGrams}g ({preset.TareKg:F3} kg)"
                    };
                    btn.Click += (s, e) =>
                    {
                        // A sender that is not a Button, or has no TarePreset tag, is ignored.
                        if (s is Button b && b.Tag is TarePreset tp)
                        {
                            WeighingScaleManager.Instance?.SetTarePreset(tp);
                        }
                    };
                    _panelTareButtons.Children.Add(btn);
                }
            }
        }

        /// <summary>
        /// Invoke runs each reading on this window's dispatcher, blocking the raising thread until
        /// UpdateUI finishes.
        /// </summary>
        private void OnScaleReadingReceived(object sender, ScaleReading reading)
        {
            this.Dispatcher.Invoke(() =>
            {
                UpdateUI(reading);
            });
        }

        /// <summary>
        /// Also called directly from the constructor. The port falls back to "COM" when there is no
        /// manager or config, giving "Scale: Disconnected (COM)". A configured port such as COM3
        /// gives "Scale: Connected (COM3)".
        /// </summary>
        private void OnConnectionStateChanged(object sender, bool isConnected)
        {
            this.Dispatcher.Invoke(() =>
            {
                string port = WeighingScaleManager.Instance?.Config?.PortName ?? "COM";
                _txtHeaderStatus.Text = isConnected ? $"Scale: Connected ({port})" : $"Scale: Disconnected ({port})";
            });
        }

        /// <summary>
        /// Repaints weight, unit, item banner and status badge from one reading. A null reading
        /// changes nothing, leaving the previous display.
        /// </summary>
        private void UpdateUI(ScaleReading reading)
        {
            if (reading == null) return;

            // Update numerical value and unit
            _txtWeightValue.Text = $"{reading.NetWeight:F3}";
            // A NetWeight of 1.4567 shows as "1.457", rounded to three decimals. A null unit falls
            // back to "kg".
            _txtWeightUnit.Text = reading.Unit ?? "kg";

            // Update Smart Item Banner
            if (!string.IsNullOrWhiteSpace(reading.ItemName))
            {
                // The banner appears only when the item name has non-whitespace text, and
                // collapses again on a reading without one.
                _borderItemBanner.Visibility = Visibility.Visible;
                _txtItemName.Text = reading.ItemName;
                // A null or empty PLU leaves the PLU text blank instead of showing "(PLU: )".
                _txtPLUCode.Text = !string.IsNullOrEmpty(reading.PLUCode) ? $"(PLU: {reading.PLUCode})" : "";

                // A missing, zero or negative price is treated as absent and gives empty text.
                string priceText = reading.UnitPrice.HasValue && reading.UnitPrice.Value > 0
                    ? $"@ ₹{reading.UnitPrice.Value:F2}/kg"
                    : "";
                string totalText = reading.TotalPrice.HasValue && reading.TotalPrice.Value > 0
                    ? $"Total: ₹{reading.TotalPrice.Value:F2}"
                    : "";

                // Trimming spaces and bullets from both ends drops the separator when one side is
                // empty. With only a unit price of 100 the text is "@ ₹100.00/kg", and with only a
                // total of 145 it is "Total: ₹145.00". With neither the text is empty, and with
                // both the bullet stays between them.
                _txtItemPricing.Text = $"{priceText}  •  {totalText}".Trim(new char[] { ' ', '•' });
            }
            else
            {
                _borderItemBanner.Visibility = Visibility.Collapsed;
            }

            // Set color and text based on scale status
            switch (reading.Status)
            {
                // Each status sets a background, text colour and label. New brushes are created on
                // every reading.
                case ScaleStatus.Stable:
                    _badgeStatus.Background = new SolidColorBrush(Color.FromRgb(22, 101, 52)); // Green bg
                    _txtStatusBadge.Foreground = new SolidColorBrush(Color.FromRgb(74, 222, 128)); // Bright green text
                    _txtStatusBadge.Text = "🟢 STABLE";
                    break;
                case ScaleStatus.Motion:
                    _badgeStatus.Background = new SolidColorBrush(Color.FromRgb(133, 77, 14)); // Amber bg
                    _txtStatusBadge.Foreground = new SolidColorBrush(Color.FromRgb(250, 204, 21)); // Amber text
                    _txtStatusBadge.Text = "🟡 IN MOTION";
                    break;
                case ScaleStatus.Zero:
                    _badgeStatus.Background = new SolidColorBrush(Color.FromRgb(51, 65, 85)); // Grey bg
                    _txtStatusBadge.Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)); // Grey text
                    _txtStatusBadge.Text = "⚪ ZERO";
                    break;
                case ScaleStatus.Negative:
                    _badgeStatus.Background = new SolidColorBrush(Color.FromRgb(153, 27, 27)); // Red bg
                    _txtStatusBadge.Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113)); // Red text
                    _txtStatusBadge.Text = "⚠️ NEGATIVE";
                    break;
                // Overload uses the same red scheme as Negative and differs only in its label.
                case ScaleStatus.Overload:
                    _badgeStatus.Background = new SolidColorBrush(Color.FromRgb(153, 27, 27)); // Red bg
                    _txtStatusBadge.Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113)); // Red text
                    _txtStatusBadge.Text = "⚠️ OVERLOAD";
                    break;
                // Any status not listed above is shown as a grey OFFLINE badge.
                default:
                    _badgeStatus.Background = new SolidColorBrush(Color.FromRgb(51, 65, 85));
                    _txtStatusBadge.Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184));
                    _txtStatusBadge.Text = "⚪ OFFLINE";
                    break;
            }
        }

        /// <summary>
        /// Runs on every close, by Escape or otherwise; hiding never reaches here.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            if (WeighingScaleManager.Instance != null)
            {
                // Unsubscribing stops the manager from calling into this closed window.
                WeighingScaleManager.Instance.ScaleReadingReceived -= OnScaleReadingReceived;
                WeighingScaleManager.Instance.ConnectionStateChanged -= OnConnectionStateChanged;
            }
            // Clearing the field makes IsWidgetVisible false and makes ShowWidget build a new
            // window.
            _instance = null;
        }
    }
}
