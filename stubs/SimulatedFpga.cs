// Stand-in for the device the drivers talk to: the FPGA of a programmer site (pins and the Vcc
// and Vio supplies), the MicroBlaze firmware in it that does the JTAG work, and the i.MX chip in
// the socket with its JTAG TAP, fuses and memory. No such hardware can be had here.
using System;
using System.Collections.Generic;
using System.IO;
using AlgoPhy;
using Newtonsoft.Json;

namespace SimulatedDevice
{
    /// <summary>The chip in the socket, kept in a JSON device file between runs.</summary>
    public class SimulatedChip
    {
        public const int FuseWordCount = 256;

        public uint JtagId { get; set; } = 0x0891B01D;
        public uint[] Fuses { get; set; } = new uint[FuseWordCount];
        public Dictionary<uint, uint> Memory { get; set; } = new Dictionary<uint, uint>();

        /// <summary>A blank chip: unique ID (fuse words 1 and 2) at random, other fuses 0.</summary>
        public static SimulatedChip CreateNew()
        {
            var chip = new SimulatedChip();
            chip.Fuses[1] = (uint)Random.Shared.NextInt64(1, 1L << 32);
            chip.Fuses[2] = (uint)Random.Shared.NextInt64(1, 1L << 32);
            return chip;
        }

        /// <summary>The chip saved in the file, or a new one where there is no file.</summary>
        public static SimulatedChip Load(string path)
        {
            return File.Exists(path) ? JsonConvert.DeserializeObject<SimulatedChip>(File.ReadAllText(path)) : CreateNew();
        }

        public void Save(string path)
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }

    /// <summary>A programmer site holding a chip, or none for an empty socket.</summary>
    public class SimulatedFpga : IAlgoFpgaApi
    {
        // MicroBlaze mailbox words and codes of the firmware.
        private const uint RequestAddress = 0x1FF8;
        private const uint ReplyAddress = 0x1FFC;
        private const uint ResultAddress = 0x1FE8;
        private static readonly uint[] ArgumentAddresses = { 0x1FEC, 0x1FF0, 0x1FF4 };
        private const uint StartUpMarker = 0x120055AA;
        private const uint ReplyDone = 0x6700AA55;
        private const uint ReplyError = 0x6700EE55;
        private const uint RequestCheckVersion = 0xF;

        private const string TckPin = "EX17";
        private const string TmsPin = "EX9";
        private const string TdiPin = "EX5";
        private const string TdoPin = "EX6";

        private enum TapState
        {
            TestLogicReset, RunTestIdle, SelectDr, CaptureDr, ShiftDr, Exit1Dr, PauseDr, Exit2Dr, UpdateDr,
            SelectIr, CaptureIr, ShiftIr, Exit1Ir, PauseIr, Exit2Ir, UpdateIr
        }

        // IEEE 1149.1 state diagram: the next state for TMS low and for TMS high.
        private static readonly TapState[,] NextTapState =
        {
            { TapState.RunTestIdle, TapState.TestLogicReset },
            { TapState.RunTestIdle, TapState.SelectDr },
            { TapState.CaptureDr, TapState.SelectIr },
            { TapState.ShiftDr, TapState.Exit1Dr },
            { TapState.ShiftDr, TapState.Exit1Dr },
            { TapState.PauseDr, TapState.UpdateDr },
            { TapState.PauseDr, TapState.Exit2Dr },
            { TapState.ShiftDr, TapState.UpdateDr },
            { TapState.RunTestIdle, TapState.SelectDr },
            { TapState.CaptureIr, TapState.TestLogicReset },
            { TapState.ShiftIr, TapState.Exit1Ir },
            { TapState.ShiftIr, TapState.Exit1Ir },
            { TapState.PauseIr, TapState.UpdateIr },
            { TapState.PauseIr, TapState.Exit2Ir },
            { TapState.ShiftIr, TapState.UpdateIr },
            { TapState.RunTestIdle, TapState.SelectDr }
        };

        private readonly Dictionary<string, bool> _pins = new Dictionary<string, bool>();
        private readonly Dictionary<uint, uint> _mbMemory = new Dictionary<uint, uint>();
        private TapState _tapState = TapState.TestLogicReset;
        private uint _irShift;
        private bool _bypass;

        public SimulatedFpga(SimulatedChip chip)
        {
            Chip = chip;
        }

        public SimulatedChip Chip { get; }
        public bool VccOn { get; private set; }
        public bool VioOn { get; private set; }
        public bool MicroBlazeRunning { get; private set; }

        // What the firmware was asked to set up.
        public uint[] JtagConfiguration { get; private set; }
        public bool JtagInitialized { get; private set; }
        public bool DebugMode { get; private set; }
        public uint LoadedInstruction { get; private set; }

        private bool ChipAnswers => Chip != null && VccOn && VioOn;

        public void VccPowerUp(float voltage) => VccOn = true;
        public void VioPowerUp(float voltage) => VioOn = true;

        public void VccPowerDown()
        {
            VccOn = false;
            _tapState = TapState.TestLogicReset;
        }

        public void VioPowerDown()
        {
            VioOn = false;
            _tapState = TapState.TestLogicReset;
        }

        public void SetPin(string pin, bool level)
        {
            bool risingClock = pin == TckPin && level && !ReadPinLevel(TckPin);
            _pins[pin] = level;
            if (risingClock && ChipAnswers)
            {
                ClockTap(ReadPinLevel(TmsPin), ReadPinLevel(TdiPin));
            }
        }

        public bool ReadPin(string pin)
        {
            if (pin != TdoPin)
            {
                return ReadPinLevel(pin);
            }
            if (!ChipAnswers)
            {
                return false;
            }
            return _tapState == TapState.ShiftIr ? (_irShift & 1) != 0 : _tapState == TapState.ShiftDr && _bypass;
        }

        private bool ReadPinLevel(string pin) => _pins.TryGetValue(pin, out var level) && level;

        /// <summary>One rising TCK edge: the current state's action, then the move on TMS.</summary>
        private void ClockTap(bool tms, bool tdi)
        {
            switch (_tapState)
            {
                case TapState.CaptureIr:
                    _irShift = 0b0001;
                    break;
                case TapState.ShiftIr:
                    _irShift = (_irShift >> 1) | (tdi ? 0b1000u : 0u);
                    break;
                case TapState.CaptureDr:
                    _bypass = false;
                    break;
                case TapState.ShiftDr:
                    _bypass = tdi;
                    break;
            }
            _tapState = NextTapState[(int)_tapState, tms ? 1 : 0];
        }

        public void MBControl(MBControlE control, bool assert)
        {
            if (control != MBControlE.Reset)
            {
                return;
            }
            MicroBlazeRunning = !assert;
            if (MicroBlazeRunning)
            {
                _mbMemory[ReplyAddress] = StartUpMarker;
            }
        }

        public uint MBReadMemory(uint address, bool verbose)
        {
            return _mbMemory.TryGetValue(address, out var value) ? value : 0;
        }

        public void MBWriteMemory(uint data, uint address, bool verbose)
        {
            _mbMemory[address] = data;
            if (address == RequestAddress && data != 0 && MicroBlazeRunning)
            {
                _mbMemory[ReplyAddress] = CarryOut(data) ? ReplyDone : ReplyError;
            }
        }

        /// <summary>The firmware's answer to one request; false for an error reply.</summary>
        private bool CarryOut(uint request)
        {
            if (request == RequestCheckVersion)
            {
                return true;
            }
            if (!ChipAnswers)
            {
                return false;
            }

            uint arg0 = MBReadMemory(ArgumentAddresses[0], false);
            uint arg1 = MBReadMemory(ArgumentAddresses[1], false);
            uint arg2 = MBReadMemory(ArgumentAddresses[2], false);
            switch (request)
            {
                case 0x1: // configure
                    JtagConfiguration = new[] { arg0, arg1, arg2 };
                    return true;
                case 0x2: // JTAG init
                    JtagInitialized = true;
                    return true;
                case 0x3: // enter debug mode
                    DebugMode = true;
                    return true;
                case 0x4: // load IR
                    LoadedInstruction = arg0;
                    return true;
                case 0x5: // compare DR (expected, mask): the chip's JTAG ID is read
                    _mbMemory[ResultAddress] = Chip.JtagId;
                    return (Chip.JtagId & arg1) == (arg0 & arg1);
                case 0x6: // fuse word write: fuses only go from 0 to 1
                    if (arg0 >= SimulatedChip.FuseWordCount)
                    {
                        return false;
                    }
                    Chip.Fuses[arg0] |= arg1;
                    return true;
                case 0x7: // fuse word read
                    if (arg0 >= SimulatedChip.FuseWordCount)
                    {
                        return false;
                    }
                    _mbMemory[ResultAddress] = Chip.Fuses[arg0];
                    return true;
                case 0x8: // memory word write
                    Chip.Memory[arg0] = arg1;
                    return true;
                case 0x9: // memory word read
                    _mbMemory[ResultAddress] = Chip.Memory.TryGetValue(arg0, out var word) ? word : 0;
                    return true;
                default:
                    return false;
            }
        }
    }
}
