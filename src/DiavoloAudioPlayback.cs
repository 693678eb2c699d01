/*
 * Plays a 16-bit PCM buffer through the Windows waveOut API, with one component and one device per
 * sound. Begin opens the default device, copies the samples into unmanaged memory, and prepares
 * and writes a single header. Update polls that header, pausing the device while the game's time
 * scale is zero, and destroys the object once the driver marks the buffer done or the clip has
 * overrun by five seconds. Destroying the object, or quitting, runs Cleanup, which stops the
 * device and frees both unmanaged blocks.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Diavolo {
    public sealed class DiavoloAudioPlayback : MonoBehaviour {
        /// <summary>
        /// Pack = 2 matches the packed WAVEFORMATEX layout that waveOutOpen reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private struct Format { public ushort tag, channels; public uint rate, bytesPerSecond; public ushort alignment, bits, extra; }
        private struct Header { public IntPtr data; public uint length, recorded; public UIntPtr user; public uint flags, loops; public IntPtr next; public UIntPtr reserved; }
        private struct Position { public uint type, value, reserved; }
        [DllImport("winmm.dll")] private static extern uint waveOutOpen(out IntPtr device, uint id, ref Format format, IntPtr callback, IntPtr instance, uint flags);
        [DllImport("winmm.dll")] private static extern uint waveOutPrepareHeader(IntPtr device, IntPtr header, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutWrite(IntPtr device, IntPtr header, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutGetPosition(IntPtr device, ref Position position, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutPause(IntPtr device);
        [DllImport("winmm.dll")] private static extern uint waveOutRestart(IntPtr device);
        [DllImport("winmm.dll")] private static extern uint waveOutReset(IntPtr device);
        [DllImport("winmm.dll")] private static extern uint waveOutUnprepareHeader(IntPtr device, IntPtr header, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutClose(IntPtr device);
        private static readonly uint HeaderSize = (uint)Marshal.SizeOf<Header>();
        private IntPtr device, header, data;
        private uint rate, bytesPerSecond;
        private bool prepared, paused;
        private float started, length;
        /// <summary>
        /// Asks the driver for the position in samples and converts it using whatever unit the
        /// driver returns (samples, bytes or milliseconds). It falls back to game time since Begin
        /// if the query fails.
        /// </summary>
        public float PlaybackSeconds {
            get {
                Position position = new Position { type = 2 };
                if (device != IntPtr.Zero && waveOutGetPosition(device, ref position, (uint)Marshal.SizeOf<Position>()) == 0) {
                    if (position.type == 2) return position.value / (float)rate;
                    if (position.type == 4) return position.value / (float)bytesPerSecond;
                    if (position.type == 1) return position.value / 1000f;
                }
                return Time.time - started;
            }
        }
        /// <summary>
        /// uint.MaxValue selects the default wave mapper device. No callback is registered, so
        /// completion is detected only by polling in Update. Any failing step throws through Check,
        /// and Cleanup then releases whatever was already opened or allocated.
        /// </summary>
        internal bool Begin(byte[] pcm, int channels, int sampleRate, float volume) {
            try {
                rate = (uint)sampleRate; bytesPerSecond = rate * (uint)channels * 2; length = (float)pcm.Length / bytesPerSecond; started = Time.time;
                Format format = new Format { tag = 1, channels = (ushort)channels, rate = rate, bytesPerSecond = bytesPerSecond, alignment = (ushort)(channels * 2), bits = 16 };
                Check(waveOutOpen(out device, uint.MaxValue, ref format, IntPtr.Zero, IntPtr.Zero, 0), "open");
                data = Marshal.AllocHGlobal(pcm.Length); Marshal.Copy(pcm, 0, data, pcm.Length);
                header = Marshal.AllocHGlobal((int)HeaderSize); Marshal.StructureToPtr(new Header { data = data, length = (uint)pcm.Length }, header, false);
                Check(waveOutPrepareHeader(device, header, HeaderSize), "prepare");
                prepared = true;
                Check(waveOutWrite(device, header, HeaderSize), "write");
                return true;
            } catch (Exception exception) { Debug.LogError("Diavolo audio playback failed: " + exception.Message); Cleanup(); return false; }
        }
        private static void Check(uint result, string operation) { if (result != 0) throw new InvalidOperationException("waveOut " + operation + " error " + result); }
        /// <summary>
        /// A zero device means Begin failed or cleanup already ran. The header is read back from
        /// unmanaged memory because the driver updates its flags there; bit 1 is the done flag.
        /// </summary>
        private void Update() {
            if (device == IntPtr.Zero) { Destroy(gameObject); return; }
            bool pause = Time.timeScale == 0;
            if (pause != paused) { if (pause) waveOutPause(device); else waveOutRestart(device); paused = pause; }
            Header current = Marshal.PtrToStructure<Header>(header);
            if ((current.flags & 1) != 0 || Time.time - started > length + 5) Destroy(gameObject);
        }
        /// <summary>
        /// The device is reset before unpreparing so the driver returns the buffer first. Every
        /// handle is zeroed after release, so a second call from OnDestroy after OnApplicationQuit
        /// does nothing.
        /// </summary>
        private void Cleanup() {
            if (device != IntPtr.Zero) { waveOutReset(device); if (prepared) waveOutUnprepareHeader(device, header, HeaderSize); waveOutClose(device); device = IntPtr.Zero; prepared = false; }
            if (header != IntPtr.Zero) { Marshal.FreeHGlobal(header); header = IntPtr.Zero; }
            if (data != IntPtr.Zero) { Marshal.FreeHGlobal(data); data = IntPtr.Zero; }
        }
        private void OnDestroy() => Cleanup();
        private void OnApplicationQuit() => Cleanup();
    }
}
