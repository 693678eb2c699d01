namespace Diavolo {
public static class GamepadChordRules {
  const ushort L3 = 64, R3 = 128;

  public static bool Held(ushort current, ushort mask) {
    return mask != 0 && (current & mask) == mask;
  }

  public static bool Pressed(ushort current, ushort previous, ushort mask) {
    if ((current & (L3 | R3)) == (L3 | R3) && mask != (L3 | R3)) {
      return false;
    }
    return Held(current, mask) && !Held(previous, mask) &&
      ((mask & R3) != 0 || (current & R3) == 0);
  }

  // Chords are exact: LB+A must not also fire plain A. R3 acts as a modifier, so a move
  // without it is blocked while R3 is held.
  public static bool Held(ushort current, ushort mask, ushort[] bindings, ushort priority = 0) {
    if ((current & R3) != 0 &&
        (mask & R3) == 0) {
      return false;
    }
    if (mask != priority && Held(current, priority)) return false;
    if (!Held(current, mask)) return false;
    foreach (ushort other in bindings)
      if (other != mask && (other & mask) == mask && Held(current, other)) return false;
    return true;
  }

  public static bool Pressed(ushort current, ushort previous, ushort mask,
                             ushort[] bindings, ushort priority = 0) {
    return Held(current, mask, bindings, priority) && !Held(previous, mask);
  }
}
}
