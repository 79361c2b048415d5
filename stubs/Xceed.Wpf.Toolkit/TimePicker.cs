// Stand-in for the Extended WPF Toolkit's TimePicker, written for this project.
// A TextBox showing the time of day of Value as "HH:mm:ss.fff"; typed text sets Value, keeping
// its date part, as soon as it parses. Enter or leaving the box shows Value again, so text that
// does not parse reverts.
// ValueChanged tells of the user's edits only, not of values a binding brings in.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Xceed.Wpf.Toolkit
{
    public class TimePicker : UserControl
    {
        private const string Format = "HH:mm:ss.fff";

        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(DateTime?), typeof(TimePicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(
            "ValueChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<object>), typeof(TimePicker));

        private readonly TextBox _text = new TextBox();
        private bool _syncing;

        public TimePicker()
        {
            _text.TextChanged += (s, e) => { if (!_syncing) Commit(false); };
            _text.LostFocus += (s, e) => Commit(true);
            _text.PreviewKeyDown += (s, e) => { if (e.Key == Key.Enter) Commit(true); };
            Content = _text;
        }

        public DateTime? Value
        {
            get { return (DateTime?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public event RoutedPropertyChangedEventHandler<object> ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!((TimePicker)d)._syncing)
                ((TimePicker)d).ShowValue();
        }

        private void ShowValue()
        {
            _syncing = true;
            _text.Text = Value.HasValue ? Value.Value.ToString(Format, CultureInfo.InvariantCulture) : string.Empty;
            _syncing = false;
        }

        private void Commit(bool show)
        {
            TimeSpan time;
            DateTime parsed;
            bool ok = TimeSpan.TryParse(_text.Text, CultureInfo.InvariantCulture, out time);
            if (!ok && DateTime.TryParse(_text.Text, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
            {
                time = parsed.TimeOfDay;
                ok = true;
            }
            DateTime? old = Value;
            if (ok && time >= TimeSpan.Zero && time < TimeSpan.FromDays(1))
            {
                _syncing = true;
                Value = (Value.HasValue ? Value.Value.Date : DateTime.MinValue) + time;
                _syncing = false;
            }
            if (show)
                ShowValue();
            if (Value != old)
                RaiseEvent(new RoutedPropertyChangedEventArgs<object>(old, Value, ValueChangedEvent));
        }
    }
}
