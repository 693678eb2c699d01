namespace Diavolo {
// Host-independent mirrors of combat branch arithmetic: a brief tap cannot trigger
// the charged/finale path, and counter collision selects chop.
public static class CombatRules
{
    public static bool EndsErasure(TemporalAttack attack, AttackMoment moment)
    {
        if (attack == TemporalAttack.Blood) return false;
        return attack != TemporalAttack.Impale || moment == AttackMoment.PreContact || moment == AttackMoment.Contact;
    }
    public static bool FullyCharged(float seconds) => seconds >= 1.80f;
    public static bool CounterUsesChop(float ownerHeight, float targetHeight) => targetHeight > ownerHeight * 1.5f;
}

// Neutral uses a five-swing rotation; a successfully landed swing intentionally
// retains 0.85s, while a whiff or countered swing resets the chain immediately.
public sealed class ComboSequence
{
    int next; float expires;
    public int Take(float now)
    {
        if (now > expires) next = 0;
        int result = next; next = (next + 1) % 5; expires = now + 10f; return result;
    }
    public void Finish(float now, bool landedSwing) { if (!landedSwing) next = 0; expires = now + .85f; }
}
}
