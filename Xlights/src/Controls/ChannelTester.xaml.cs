using System.Collections.Generic;
using System.Windows;

namespace Xlights.Controls
{
    /// <summary>
    /// Lists a ChannelTest per channel; ticking one switches that channel.
    /// </summary>
    internal partial class ChannelTester : Window
    {
        public ChannelTester(IEnumerable<ChannelTest> tests)
        {
            InitializeComponent();
            DataContext = tests;
        }
    }
}
