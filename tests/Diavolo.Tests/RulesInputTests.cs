using Diavolo;
using Xunit;

namespace Diavolo.Tests
{
    public class RulesInputTests
    {
        // A=4096, LB=256, Up=1, L3=64, R3=128: plain A, LB+A, Up, R3+LB, L3+R3 (the priority, as the ultimate's), L3+A.
        static readonly ushort[] Bindings = { 4096, 4352, 1, 384, 192, 4160 };
        const ushort Priority = 192;
        public RulesInputTests() { UnityEngine.EngineLoop.Reset(); }

        [Theory]
        [InlineData(4096, 0, 4096, true)]      // plain A
        [InlineData(4352, 0, 4096, false)]     // LB+A held: plain A must not fire too
        [InlineData(4352, 4096, 4352, true)]   // adding LB to a held A fires the chord
        [InlineData(4096, 4096, 4096, false)]  // still held: no new press
        [InlineData(129, 0, 1, false)]         // R3 held blocks a move without R3
        [InlineData(384, 0, 384, true)]        // a move with R3 fires while R3 is held
        [InlineData(448, 0, 384, false)]       // the priority chord L3+R3 held blocks every other move
        [InlineData(192, 0, 192, true)]        // ...but not itself
        public void PadMovesFireOnTheExactChordsEdgeWithR3AndPriorityBlocking(int current, int previous, int mask, bool fires)
        {
            Assert.Equal(fires, GamepadChordRules.Pressed((ushort)current, (ushort)previous, (ushort)mask, Bindings, Priority));
        }

        [Fact]
        public void AnUnboundMoveIsNeverHeld()
        {
            // With mask 0 an unbound Block or Barrage would be held forever, even with nothing pressed.
            Assert.False(GamepadChordRules.Held(0, 0, Bindings, Priority));
        }
    }
}
