/*
 * Exposes a weighing scale to the host as an exported visual plugin. Constructing it records the
 * instance and runs a lock-guarded setup. That setup loads the scale configuration, creates a
 * shared scale manager and tray icon, and can show a floating weight widget. Each reading from the
 * manager is repackaged into a dynamic object and raised to the host through RaisePluginEvent.
 * Every host entry point calls setup again, which returns at once after a success, and Dispose
 * tears the shared managers down so setup can run again.
 */
using InventoryPlusPlugIn;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Dynamic;

namespace WeighingScale
{
    [Export(typeof(IVisualPlugin))]
    public class WeighingScale : INotifyPropertyChanged, IVisualPlugin, IDisposable
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static readonly object _initLock = new object();
        /// <summary>
        /// Set only after the whole setup succeeds, so a failed attempt leaves it false and the
        /// next entry point retries.
        /// </summary>
        private static bool _isInitialized = false;

        /// <summary>
        /// Overwritten by each constructed plugin, while the managers below are static and shared
        /// by all instances.
        /// </summary>
        public static WeighingScale Instance { get; private set; }

        private static WeighingScaleManager _scaleManager;
        private static TrayIconManager _trayManager;

        private string _connection;

        public WeighingScale()
        {
            // Assigned before setup so the reading handler subscription has a target when the
            // manager is first created.
            Instance = this;
            // Ensure the manager and scale service are initialized at construction time
            EnsureInitialized();
        }

        public static void EnsureInitialized()
        {
            lock (_initLock)
            {
                if (_isInitialized) return;
                _logger.Info("Initializing Weighing Scale Plugin (IVisualPlugin)...");
                try
                {
                    var config = Models.ScaleConfig.Load();

                    // On a retry after a partial failure, an existing manager is reused rather
                    // than replaced.
                    if (_scaleManager == null)
                    {
                        _scaleManager = new WeighingScaleManager(config);
                        if (Instance != null)
                        {
                            // Subscription happens only here, when the manager is first created,
                            // so only the instance current at that moment receives readings.
                            _scaleManager.ScaleReadingReceived += Instance.OnScaleReadingReceived;
                        }
                    }

                    if (_trayManager == null)
                    {
                        _trayManager = new TrayIconManager();
                    }

                    // Show floating widget if enabled
                    if (config.ShowFloatingWidget)
                    {
                        // BeginInvoke queues the widget on the UI thread without waiting while the
                        // lock is held; with no current Application the call is skipped.
                        System.Windows.Application.Current?.Dispatcher?.BeginInvoke(new Action(() => Views.FloatingWeightWidget.ShowWidget()));
                    }

                    _isInitialized = true;
                    _logger.Info("Weighing Scale Plugin successfully initialized.");
                }
                catch (Exception ex)
                {
                    // The exception is logged and swallowed, so callers continue and
                    // _isInitialized stays false.
                    _logger.Error(ex, "Error initializing Weighing Scale Plugin");
                }
            }
        }

        private void OnScaleReadingReceived(object sender, Models.ScaleReading reading)
        {
            // Readings are forwarded only while the host has a handler attached, and null readings
            // are dropped.
            if (RaisePluginEvent != null && reading != null)
            {
                try
                {
                    // An ExpandoObject lets the host read these members by name at runtime; Weight
                    // carries the net weight and Received the formatted text.
                    dynamic eventParam = new ExpandoObject();
                    eventParam.Weight = reading.NetWeight;
                    eventParam.GrossWeight = reading.GrossWeight;
                    eventParam.TareWeight = reading.TareWeight;
                    eventParam.Unit = reading.Unit;
                    eventParam.IsStable = reading.IsStable;
                    eventParam.Status = reading.Status.ToString();
                    eventParam.PLUCode = reading.PLUCode;
                    eventParam.ItemName = reading.ItemName;
                    eventParam.UnitPrice = reading.UnitPrice;
                    eventParam.TotalPrice = reading.TotalPrice;
                    eventParam.RawData = reading.RawData;
                    eventParam.Received = reading.FormattedWeight;

                    PluginEventArgs args = new PluginEventArgs();
                    args.pluginType = PluginType.WeighingScale;
                    args.param = eventParam;

                    // A host handler that throws is caught below and logged, so the exception
                    // never reaches the scale manager that raised the reading.
                    RaisePluginEvent(this, args);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error firing RaisePluginEvent for scale reading");
                }
            }
        }

        private string _name = "Weighing Scale";

        public string Name
        {
            get { return _name; }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        public string Connection
        {
            get { return _connection; }
            set
            {
                if (_connection != value)
                {
                    _connection = value;
                    OnPropertyChanged("Connection");
                }
                // Runs even when the value is unchanged, so any assignment also triggers setup.
                EnsureInitialized();
            }
        }

        public byte[] image
        {
            get { return null; }
        }

        public List<PluginType> Extention
        {
            // Builds a new list on each read, so callers cannot alter the plugin's declared type.
            get { return new List<PluginType> { PluginType.WeighingScale }; }
        }

        public object param { get; set; }

        public int Permission
        {
            get { return 3; } // 3 = ให้สิทธิ์สูงสุด เรียกใช้ได้เสมอ
        }

        /// <summary>
        /// ฟังก์ชันที่ถูกเรียกใช้จากการเปิด Plugin ใน Tab (ตัวอย่าง A001)
        /// </summary>
        public void Proc()
        {
            EnsureInitialized();
            Views.WeighingScaleSettingsWindow.ShowWindow(0);
        }

        /// <summary>
        /// ฟังก์ชันที่ถูกเรียกใช้แบบ background หรือส่ง string param ผ่าน System อื่น
        /// </summary>
        public void Func(object paramIn)
        {
            EnsureInitialized();

            // If a parameter is passed, show the settings window
            if (paramIn != null)
            {
                // Any non-null argument opens the settings window whatever its value; a null
                // argument only performs setup.
                Views.WeighingScaleSettingsWindow.ShowWindow(0);
            }
        }

        /// <summary>
        /// ฟังก์ชันเรียกการแสดงผล UI (จะถูกเรียกเมื่อ Tab นั้นๆ ถูกคลิก)
        /// </summary>
        public object GetView()
        {
            EnsureInitialized();
            // Each call returns a new settings window instance.
            return new Views.WeighingScaleSettingsWindow();
        }

        public object GetView(object paramIn)
        {
            EnsureInitialized();
            return new Views.WeighingScaleSettingsWindow();
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<PluginEventArgs> RaisePluginEvent;

        /// <summary>
        /// The managers are static, so disposing any instance stops the scale and tray icon for
        /// every instance.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _trayManager?.Dispose();
                _trayManager = null;

                _scaleManager?.Dispose();
                _scaleManager = null;

                // Cleared so a later EnsureInitialized reloads the configuration and builds fresh
                // managers.
                _isInitialized = false;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error disposing WeighingScale plugin");
            }
        }
    }
}
