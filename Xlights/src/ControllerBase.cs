/*
 * Keeps a controller connection alive on a background thread and reports whether it is usable;
 * this file also defines attributes that take their category, description or display-name text
 * from a resource manager. The constructor starts the monitor thread at once, so a derived class's
 * OpenConnection, ValidConnection and CloseConnection can run on that thread while the derived
 * constructor body is still running. The thread opens the connection and then polls
 * ValidConnection once per retry interval. If opening fails, polling fails or a poll throws, it
 * closes the connection and starts over. Availability changes are posted to the main window's
 * dispatcher, and only there does IsAvailable change and raise PropertyChanged. Dispose signals
 * the exit event, waits for the thread, then closes the connection and calls CleanUp.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Xlights
{
    public abstract class ControllerBase : IController
    {
        /// <summary>
        /// Derived controllers supply the transport through these members; OpenConnection,
        /// ValidConnection and CloseConnection are called from the monitor thread, and an exception
        /// from OpenConnection or ValidConnection is treated as a lost connection.
        /// </summary>
        public abstract void SetChannel(IControllerChannelMetadata channelMetadata, bool powerOn, TimeSpan duration, IControllerLightMetadata metadata);
        public abstract void Clear();
        public abstract void OpenConnection();
        public abstract void CloseConnection();
        public abstract bool ValidConnection();

        Thread _connectionMonitorThread = null;
        /// <summary>
        /// Doubles as the thread's sleep and its stop signal: every wait returns true only once
        /// Dispose has set it.
        /// </summary>
        AutoResetEvent _exitEvent = null;
        bool _isAvailable = false;
        /// <summary>
        /// Read during field initialization, so Application.Current.MainWindow must already exist
        /// when a controller is constructed; all availability updates run on this dispatcher's
        /// thread.
        /// </summary>
        Dispatcher _dispatcher = Application.Current.MainWindow.Dispatcher;
        IControllerConnectionMetadata _connectionInfo;
        public ControllerBase(IControllerConnectionMetadata connectionInfo)
        {
            // Assigned before the thread starts, so the first OpenConnection already sees the
            // connection metadata.
            this.ConnectionInfo = connectionInfo;
            _exitEvent = new AutoResetEvent(false);
            _connectionMonitorThread = new Thread(new ThreadStart(ConnectionMonitorThread));
            _connectionMonitorThread.Start();
        }

        protected IControllerConnectionMetadata ConnectionInfo { get => _connectionInfo; set => _connectionInfo = value; }

        /// <summary>
        /// Milliseconds between successful validity checks and between reconnect attempts after a
        /// failed open; the default of 2000 means one check every two seconds.
        /// </summary>
        protected virtual uint MonitorRetryInterval
        {
            get { return 2000; }
        }


        public bool IsAvailable
        {
            get { return _isAvailable; }
            // Private and changed only from UpdateAvailable on the dispatcher thread; assigning
            // the current value raises nothing, so repeated posts of the same state are harmless.
            private set
            {
                if (_isAvailable == value) return;
                _isAvailable = value;
                this.OnPropertyChanged("IsAvailable");
            }
        }


        /// <summary>
        /// The outer loop establishes a connection and the inner loop watches it; leaving the inner
        /// loop by break goes back to OpenConnection, and the thread ends only through a signalled
        /// wait.
        /// </summary>
        private void ConnectionMonitorThread()
        {
            while (true)
            {
                try
                {
                    OpenConnection();
                }
                catch
                {
                    CloseConnection();
                    // A failed open is retried after a full interval; true from WaitOne means
                    // Dispose was called, so the thread returns instead of retrying.
                    if (_exitEvent.WaitOne((int)MonitorRetryInterval)) return;
                    continue;
                }

                while (true)
                {
                    try
                    {
                        bool result = ValidConnection();
                        // _isAvailable is read here on the monitor thread, but UpdateAvailable
                        // only posts the change, so the field can still hold the old value on the
                        // next pass; the same update is then posted again and the setter ignores
                        // it.
                        if (result && !_isAvailable)
                            UpdateAvailable(true, EventArgs.Empty);
                        else if (!result && _isAvailable)
                        {
                            UpdateAvailable(false, EventArgs.Empty);
                            CloseConnection();
                            // The short 5 ms wait still lets Dispose end the thread before the
                            // outer loop reopens the connection.
                            if (_exitEvent.WaitOne(5)) return;
                            break;
                        }
                    }
                    catch
                    {
                        // An exception from ValidConnection is handled like an invalid connection.
                        // CloseConnection's own exception is swallowed so the thread keeps running
                        // and tries to reconnect.
                        if (_isAvailable) UpdateAvailable(false, EventArgs.Empty);
                        try
                        {
                            CloseConnection();
                        }
                        catch { }
                        if (_exitEvent.WaitOne(5)) return;
                        break;
                    }
                    // Reached only after a check that did not fail, so a healthy connection is
                    // checked once per MonitorRetryInterval.
                    if (_exitEvent.WaitOne((int)MonitorRetryInterval)) return;
                }
            }
        }

        /// <summary>
        /// Has the EventHandler signature so it can post itself to the dispatcher with the same
        /// arguments; the boxed bool is unboxed only once it runs on the dispatcher thread.
        /// </summary>
        private void UpdateAvailable(object available, EventArgs e)
        {
            if (_dispatcher.Thread != System.Threading.Thread.CurrentThread)
            {
                _dispatcher.BeginInvoke(DispatcherPriority.Background, new EventHandler(UpdateAvailable), available, e);
            }
            else
                IsAvailable = (bool)available;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #region IDisposable Members

        /// <summary>
        /// Subscribers are cleared first, so no availability change during shutdown reaches
        /// listeners. The thread is given 500 ms to notice the exit event and is aborted if it has
        /// not finished. CloseConnection then runs with its exceptions swallowed, and CleanUp comes
        /// last.
        /// </summary>
        public void Dispose()
        {
            PropertyChanged = null;
            if (_exitEvent != null)
            {
                _exitEvent.Set();
                if (_connectionMonitorThread != null && !_connectionMonitorThread.Join(500)) _connectionMonitorThread.Abort();
                _connectionMonitorThread = null;
                _exitEvent.Close();
                _exitEvent = null;
            }
            try
            {
                CloseConnection();
            }
            catch { }
            CleanUp();
        }

        /// <summary>
        /// Hook for derived classes; it runs after the monitor thread is stopped and the connection
        /// closed.
        /// </summary>
        protected virtual void CleanUp()
        {

        }

        #endregion

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }

  
        /// <summary>
        /// Looks up the category string in the resources of the given type and falls back to the
        /// key when no text is found. The result is written into the base CategoryAttribute's
        /// non-public categoryValue field by reflection, because the base class exposes the
        /// category only through a read-only property.
        /// </summary>
        [AttributeUsageAttribute(AttributeTargets.All)]
        public class ControllerCategoryAttribute : CategoryAttribute
        {

            System.Resources.ResourceManager _rm;

            // The constructor takes the resource identifier string as an
            // argument and passes it to the base constructor.

            public ControllerCategoryAttribute(Type resourceManager, string category)
                : base(category)
            {
                _rm = new System.Resources.ResourceManager(resourceManager);
                if (_rm == null) return;
                string temp = _rm.GetString(this.Category);
                if (String.IsNullOrEmpty(temp)) temp = Category;
                this.GetType().BaseType.GetField("categoryValue", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.FlattenHierarchy).SetValue(this, temp);

            }
        }

        /// <summary>
        /// Same lookup and fallback as the category attribute, but DescriptionAttribute has a
        /// settable DescriptionValue, so no reflection is needed.
        /// </summary>
        [AttributeUsageAttribute(AttributeTargets.All)]
        public class ControllerDescriptionAttribute : DescriptionAttribute
        {

            System.Resources.ResourceManager _rm;

            // The constructor takes the resource identifier string as an
            // argument and passes it to the base constructor.

            public ControllerDescriptionAttribute(Type resourceManager, string description)
                : base(description)
            {
                _rm = new System.Resources.ResourceManager(resourceManager);
                this.DescriptionValue = _rm.GetString(this.Description);
                if (String.IsNullOrEmpty(DescriptionValue)) DescriptionValue = Description;
            }
        }

        /// <summary>
        /// The displayName argument itself is the resource key; when it has no entry or an empty
        /// one, the key is shown unchanged.
        /// </summary>
        [AttributeUsageAttribute(AttributeTargets.All)]
        public class ControllerDisplayNameAttribute : DisplayNameAttribute
        {

            System.Resources.ResourceManager _rm;

            public ControllerDisplayNameAttribute(Type resourceManager, string displayName)
                : base(displayName)
            {
                _rm = new System.Resources.ResourceManager(resourceManager);
                this.DisplayNameValue =_rm.GetString(displayName);
                if (String.IsNullOrEmpty(DisplayNameValue)) DisplayNameValue =  displayName;
            }
        }

        /// <summary>
        /// Carries no data; only its presence on a property means anything.
        /// </summary>
        [AttributeUsage(AttributeTargets.Property)]
        public class NonSerializableAttribute : Attribute
        {
          
        }
    }
