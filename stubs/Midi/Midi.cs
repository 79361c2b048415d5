// Stand-in for the MIDI output library the MIDI controller plug-in was written against; that
// library is not served here and the device is hardware. Written for this project from its
// callers: one output device, "Stand-in MIDI Out", that writes each message it is sent as its
// MIDI bytes to System.Diagnostics.Trace.
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;

namespace Midi
{
    /// <summary>MIDI channels 1 to 16 (status nibble 0 to 15).</summary>
    public enum Channel
    {
        Channel1, Channel2, Channel3, Channel4, Channel5, Channel6, Channel7, Channel8,
        Channel9, Channel10, Channel11, Channel12, Channel13, Channel14, Channel15, Channel16
    }

    /// <summary>Note numbers 0 to 127, named by note and octave (middle C, 60, is C4).</summary>
    public enum Pitch
    {
        CNeg1 = 0, CSharpNeg1 = 1, DNeg1 = 2, DSharpNeg1 = 3, ENeg1 = 4, FNeg1 = 5,
        FSharpNeg1 = 6, GNeg1 = 7, GSharpNeg1 = 8, ANeg1 = 9, ASharpNeg1 = 10, BNeg1 = 11,
        C0 = 12, CSharp0 = 13, D0 = 14, DSharp0 = 15, E0 = 16, F0 = 17,
        FSharp0 = 18, G0 = 19, GSharp0 = 20, A0 = 21, ASharp0 = 22, B0 = 23,
        C1 = 24, CSharp1 = 25, D1 = 26, DSharp1 = 27, E1 = 28, F1 = 29,
        FSharp1 = 30, G1 = 31, GSharp1 = 32, A1 = 33, ASharp1 = 34, B1 = 35,
        C2 = 36, CSharp2 = 37, D2 = 38, DSharp2 = 39, E2 = 40, F2 = 41,
        FSharp2 = 42, G2 = 43, GSharp2 = 44, A2 = 45, ASharp2 = 46, B2 = 47,
        C3 = 48, CSharp3 = 49, D3 = 50, DSharp3 = 51, E3 = 52, F3 = 53,
        FSharp3 = 54, G3 = 55, GSharp3 = 56, A3 = 57, ASharp3 = 58, B3 = 59,
        C4 = 60, CSharp4 = 61, D4 = 62, DSharp4 = 63, E4 = 64, F4 = 65,
        FSharp4 = 66, G4 = 67, GSharp4 = 68, A4 = 69, ASharp4 = 70, B4 = 71,
        C5 = 72, CSharp5 = 73, D5 = 74, DSharp5 = 75, E5 = 76, F5 = 77,
        FSharp5 = 78, G5 = 79, GSharp5 = 80, A5 = 81, ASharp5 = 82, B5 = 83,
        C6 = 84, CSharp6 = 85, D6 = 86, DSharp6 = 87, E6 = 88, F6 = 89,
        FSharp6 = 90, G6 = 91, GSharp6 = 92, A6 = 93, ASharp6 = 94, B6 = 95,
        C7 = 96, CSharp7 = 97, D7 = 98, DSharp7 = 99, E7 = 100, F7 = 101,
        FSharp7 = 102, G7 = 103, GSharp7 = 104, A7 = 105, ASharp7 = 106, B7 = 107,
        C8 = 108, CSharp8 = 109, D8 = 110, DSharp8 = 111, E8 = 112, F8 = 113,
        FSharp8 = 114, G8 = 115, GSharp8 = 116, A8 = 117, ASharp8 = 118, B8 = 119,
        C9 = 120, CSharp9 = 121, D9 = 122, DSharp9 = 123, E9 = 124, F9 = 125,
        FSharp9 = 126, G9 = 127
    }

    /// <summary>Control change numbers used here.</summary>
    public enum Control
    {
        AllNotesOff = 123
    }

    public class OutputDevice
    {
        static readonly ReadOnlyCollection<OutputDevice> _installed =
            new ReadOnlyCollection<OutputDevice>(new[] { new OutputDevice("Stand-in MIDI Out") });

        OutputDevice(string name)
        {
            Name = name;
        }

        public static ReadOnlyCollection<OutputDevice> InstalledDevices
        {
            get { return _installed; }
        }

        public string Name { get; private set; }

        public bool IsOpen { get; private set; }

        public void Open()
        {
            if (IsOpen)
                throw new InvalidOperationException("The device is already open.");
            IsOpen = true;
        }

        public void Close()
        {
            if (!IsOpen)
                throw new InvalidOperationException("The device is not open.");
            IsOpen = false;
        }

        public void SendNoteOn(Channel channel, Pitch pitch, int velocity)
        {
            Send(0x90, channel, (int)pitch, velocity);
        }

        public void SendNoteOff(Channel channel, Pitch pitch, int velocity)
        {
            Send(0x80, channel, (int)pitch, velocity);
        }

        public void SendControlChange(Channel channel, Control control, int value)
        {
            Send(0xB0, channel, (int)control, value);
        }

        /// <summary>
        /// A three-byte channel message: status (kind and channel), then two data bytes of 0 to 127.
        /// </summary>
        void Send(int status, Channel channel, int data1, int data2)
        {
            if (!IsOpen)
                throw new InvalidOperationException("The device is not open.");
            if (data1 < 0 || data1 > 127 || data2 < 0 || data2 > 127)
                throw new ArgumentOutOfRangeException("data2", "MIDI data bytes run from 0 to 127.");
            Trace.WriteLine(string.Format("{0}: {1:X2} {2:X2} {3:X2}", Name, status | (int)channel, data1, data2));
        }
    }
}
