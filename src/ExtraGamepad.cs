/*
 * Reads one XInput controller through a native call at most once per Unity frame and exposes its
 * buttons as ushort bit masks, with the analog triggers folded in as two extra bits. Every public
 * member polls first, and each poll also copies the configured move bindings into a shared array
 * that GamepadChordRules uses to keep chords exact. Holding R3 works as a modifier that also hides
 * keyboard keys.
 */
using System.Runtime.InteropServices;
using UnityEngine;

namespace Diavolo {
public static class ExtraGamepad {
  const ushort L3 = 64, R3 = 128, LT = 1024, RT = 2048;
  static ushort current, previous;
  /// <summary>
  /// Starts far in the past so RecentlyUsed is false until a press is seen; after that it stays
  /// true for 10 s past the last change to a non-zero button state.
  /// </summary>
  static float lastUse = -100f;
  public static bool RecentlyUsed {
    get { Poll(); return Time.unscaledTime - lastUse < 10f; }
  }
  /// <summary>
  /// Sequential layout must mirror XInput's state struct field for field so the out parameter
  /// marshals correctly.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  struct Pad {
    public ushort buttons;
    public byte leftTrigger, rightTrigger;
    public short lx, ly, rx, ry;
  }
  [StructLayout(LayoutKind.Sequential)]
  struct State { public uint packet; public Pad pad; }
  static bool legacy, unavailable;
  [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
  static extern uint Read(uint index, out State state);
  [DllImport("xinput1_3.dll", EntryPoint = "XInputGetState")]
  static extern uint ReadLegacy(uint index, out State state);
  public static bool R3Held { get { Poll(); return (current & R3) != 0; } }
  public static bool KeyDown(KeyCode key) { return !R3Held && Input.GetKeyDown(key); }
  public static bool KeyHeld(KeyCode key) { return !R3Held && Input.GetKey(key); }
  /// <summary>
  /// Parallel to labelNames and walked in this order, so a mask of 64|1024 prints "L3+LT" and zero
  /// prints "Off".
  /// </summary>
  static readonly ushort[] labelBits = { L3, R3, 1, 2, 4, 8, 256, 512, LT, RT, 4096, 8192, 16384,
    32768, 16, 32 };
  static readonly string[] labelNames = { "L3", "R3", "Up", "Down", "Left", "Right", "LB", "RB",
    "LT", "RT", "A", "B", "X", "Y", "Start", "Back" };
  public static string Label(ushort mask) {
    string s = "";
    for (int i = 0; i < labelBits.Length; i++) if ((mask & labelBits[i]) != 0) s += labelNames[i] + "+";
    return s.Length > 0 ? s.TrimEnd('+') : (mask != 0 ? "0x" + mask.ToString("X") : "Off");
  }
  public static void PollFrame() { Poll(); }
  static int frame = -1;
  static readonly ushort[] bindings = new ushort[10];
  static void Poll() {
    // The frame guard keeps previous exactly one frame behind current even though several
    // properties call Poll every frame.
    if (frame == Time.frameCount) return;
    frame = Time.frameCount;
    previous = current;
    current = 0;
    // Publish the current user assignments before every early return.
    int slot = 0;
    for (int bind = 0; bind < Plugin.GamepadMoves.Length; bind++)
      if (bind != 4) bindings[slot++] = Plugin.GamepadMoves[bind].Value;
    bindings[slot++] = Plugin.BlockPad.Value;
    bindings[slot] = Plugin.JumpPad.Value;
    if (unavailable || !Plugin.GamepadEnabled.Value) return;
    try {
      State state;
      uint result = legacy ? ReadLegacy((uint)Plugin.GamepadIndex.Value, out state)
                           : Read((uint)Plugin.GamepadIndex.Value, out state);
      // A non-zero result, such as no controller at that index, leaves current at zero; a trigger
      // counts as pressed above 30 of its 0–255 range.
      if (result == 0) {
        current = state.pad.buttons;
        if (state.pad.leftTrigger > 30) current |= LT;
        if (state.pad.rightTrigger > 30) current |= RT;
      }
      if (current != 0 && current != previous) lastUse = Time.unscaledTime;
    } catch (System.DllNotFoundException) {
      // If xinput1_4 is missing, switch to xinput1_3 and clear the frame guard so the recursive
      // Poll really reads; if that library is missing too, polling stops for good.
      if (!legacy) { legacy = true; frame = -1; Poll(); }
      else unavailable = true;
    } catch (System.EntryPointNotFoundException) { unavailable = true; }
  }
  public static bool Held(ushort mask) {
    Poll(); return GamepadChordRules.Held(current, mask, bindings, Plugin.GamepadMoves[8].Value);
  }
  public static bool Pressed(ushort mask) {
    Poll(); return GamepadChordRules.Pressed(current, previous, mask, bindings, Plugin.GamepadMoves[8].Value);
  }
}
}
