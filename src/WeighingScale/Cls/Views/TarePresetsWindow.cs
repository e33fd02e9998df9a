/*
 * Lets the user edit the tare presets in a WPF window built in code. The window works on copies of
 * the config's presets, shown in a DataGrid. Add and Remove change only the copies, and Save
 * validates them, stores them in the config, writes it, and refreshes the widget's tare buttons.
 * Only one instance is tracked at a time: ShowWindow reuses it, and OnClosed clears it so the next
 * call builds a fresh window from the config as it is then.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using NLog;
using WeighingScale.Models;

namespace WeighingScale.Views
{
    /// <summary>
    /// Edits the config's tare presets: a list with Add, Remove and Save.
    /// </summary>
    public class TarePresetsWindow : Window
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Holds the window ShowWindow opened. It is set there and cleared in OnClosed, both on the
        /// WPF dispatcher thread.
        /// </summary>
        private static TarePresetsWindow _instance;

        private readonly ScaleConfig _config;
        private readonly ObservableCollection<TarePreset> _presets;
        private DataGrid _grid;

        /// <summary>
        /// Shows the tare presets window (one at a time) on the WPF dispatcher.
        /// </summary>
        public static void ShowWindow()
        {
            // Invoke runs the body synchronously on the WPF thread, so the tray menu can call this
            // from its own thread. With no WPF Application, nothing is shown.
            Application.Current?.Dispatcher?.Invoke(() =>
            {
                try
                {
                    if (_instance == null)
                    {
                        _instance = new TarePresetsWindow();
                    }
                    _instance.Show();
                    _instance.Activate();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Failed to show the tare presets window");
                }
            });
        }

        /// <summary>
        /// Builds the window on a copy of the presets of the edited config (the manager's, or the one on disk).
        /// </summary>
        public TarePresetsWindow()
        {
            Title = "Tare Presets";
            Width = 480;
            Height = 360;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // While a manager runs, this is its live config object, so a save also changes the
            // settings the manager and the tray read. Otherwise the settings are loaded from disk.
            _config = WeighingScaleManager.Instance?.Config ?? ScaleConfig.Load();
            // Because the grid edits copies, closing without Save leaves the config's presets
            // untouched.
            _presets = new ObservableCollection<TarePreset>((_config.TarePresets ?? new List<TarePreset>()).Select(p =>
                new TarePreset { Id = p.Id, Name = p.Name, TareGrams = p.TareGrams, Shortcut = p.Shortcut }));
            BuildUI();
        }

        private void BuildUI()
        {
            // The grid's own blank row is turned off, so new rows come only from the Add button.
            _grid = new DataGrid
            {
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                SelectionMode = DataGridSelectionMode.Single,
                ItemsSource = _presets
            };
            _grid.Columns.Add(new DataGridTextColumn { Header = "Name", Binding = new Binding("Name"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            // The binding converts the typed text to a decimal. Text that doesn't convert marks
            // the cell invalid, which makes CommitEdit fail later.
            _grid.Columns.Add(new DataGridTextColumn { Header = "Tare (g)", Binding = new Binding("TareGrams"), Width = new DataGridLength(80) });
            _grid.Columns.Add(new DataGridTextColumn { Header = "Shortcut", Binding = new Binding("Shortcut"), Width = new DataGridLength(90) });

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            buttons.Children.Add(NewButton("Add", OnAdd));
            buttons.Children.Add(NewButton("Remove", OnRemove));
            buttons.Children.Add(NewButton("Save", OnSave));

            var root = new DockPanel { Margin = new Thickness(8) };
            // The buttons are docked at the bottom and added first, so the grid, added last, fills
            // the remaining space.
            DockPanel.SetDock(buttons, Dock.Bottom);
            root.Children.Add(buttons);
            root.Children.Add(_grid);
            Content = root;
        }

        private static Button NewButton(string text, RoutedEventHandler onClick)
        {
            var button = new Button { Content = text, Width = 80, Margin = new Thickness(0, 0, 8, 0) };
            button.Click += onClick;
            return button;
        }

        /// <summary>
        /// WPF's DataGrid throws if its collection changes while a row is in edit, so Add and
        /// Remove first commit the open edit, or cancel it when the entered values are invalid.
        /// </summary>
        private void EndEdit()
        {
            if (!_grid.CommitEdit(DataGridEditingUnit.Row, true))
            {
                _grid.CancelEdit(DataGridEditingUnit.Row);
            }
        }

        private void OnAdd(object sender, RoutedEventArgs e)
        {
            EndEdit();
            // The new id is one more than the highest: ids 1 and 4 give 5, and an empty list gives
            // 1. Removing the highest preset lets its id be handed out again.
            int id = _presets.Count == 0 ? 1 : _presets.Max(p => p.Id) + 1;
            var preset = new TarePreset { Id = id, Name = "", TareGrams = 0m, Shortcut = "" };
            _presets.Add(preset);
            _grid.SelectedItem = preset;
            _grid.ScrollIntoView(preset);
        }

        private void OnRemove(object sender, RoutedEventArgs e)
        {
            EndEdit();
            if (_grid.SelectedItem is TarePreset preset)
            {
                _presets.Remove(preset);
            }
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            try
            {
                // Unlike EndEdit, an invalid edit is not discarded here. The user is told to
                // correct it, and nothing is saved.
                if (!_grid.CommitEdit(DataGridEditingUnit.Row, true))
                {
                    MessageBox.Show(this, "A value in the list is not valid: correct it first.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // Shortcuts are not checked here. The tray skips any it cannot parse when it
                // registers them.
                if (_presets.Any(p => string.IsNullOrWhiteSpace(p.Name)))
                {
                    MessageBox.Show(this, "Every preset needs a name.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // The edited copies become the config's presets, so they are what every later
                // reader of this config sees.
                _config.TarePresets = _presets.ToList();
                _config.Save();
                FloatingWeightWidget.RefreshTareButtons();
                Close();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to save the tare presets");
                MessageBox.Show(this, "The tare presets could not be saved: " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Forgets the single instance, so that the next ShowWindow builds a new window.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // The identity check stops a window built outside ShowWindow from clearing the tracked
            // instance.
            if (_instance == this)
            {
                _instance = null;
            }
        }
    }
}
