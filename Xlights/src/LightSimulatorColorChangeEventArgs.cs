/*
 * Carries one colour change from a light simulator: the graphic it was given, the colour, the
 * indexed points, their brightness and whether unindexed points go dark. LightSimulatorBase raises
 * it and Simulator forwards the same instance unchanged. The private setters fix every value at
 * construction.
 */
using DrawToolsLib;
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace Xlights
{
    internal class LightSimulatorColorChangeEventArgs : EventArgs
    {
        #region Members

        private Color _color;
        /// <summary>
        /// Stored as passed, not copied, so a lazy sequence is enumerated only when a handler reads
        /// it, and again each time it does.
        /// </summary>
        private IEnumerable<int> _pointIndexes;
        private byte _brightness;
        /// <summary>
        /// Filled from the simulator's Graphics property, so it identifies which shape the change
        /// belongs to.
        /// </summary>
        private GraphicsBase _graphics;
        private bool _turnNonIndexedOff;

        #endregion

        #region Constructors

        public LightSimulatorColorChangeEventArgs(GraphicsBase graphics, Color color, IEnumerable<int> pointIndexes, byte brightness, bool turnNonIndexedOff)
        {
            Color = color;
            PointIndexes = pointIndexes;
            Brightness = brightness;
            Graphics = graphics;
            TurnNonIndexedOff = turnNonIndexedOff;
        }

        #endregion

        #region Properties

        public Color Color
        {
            get { return _color; }
            private set { _color = value; }
        }

        public IEnumerable<int> PointIndexes
        {
            get { return _pointIndexes; }
            private set { _pointIndexes = value; }
        }

        public byte Brightness
        {
            get { return _brightness; }
            private set { _brightness = value; }
        }

        public GraphicsBase Graphics
        {
            get { return _graphics; }
            private set { _graphics = value; }
        }

        public bool TurnNonIndexedOff
        {
            get { return _turnNonIndexedOff; }
            private set { _turnNonIndexedOff = value; }
        }

        #endregion
    }
}
