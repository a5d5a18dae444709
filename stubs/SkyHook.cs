// Stand-in for SkyHook, the game's native keyboard hook, which cannot be had here. Plain: an
// event is one timed key edge; the host queues them as the hook would.
namespace SkyHook
{
    public enum EventType
    {
        KeyPressed,
        KeyReleased
    }

    /// <summary>The layout-independent name of a key, as the hook reports it.</summary>
    public enum KeyLabel : ushort
    {
        None, Escape, Space, Return, Tab, Backspace,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl
    }

    public struct SkyHookEvent
    {
        /// <summary>Time of the edge in ticks of 100 ns.</summary>
        public long TimeTicks;
        public EventType Type;
        /// <summary>The raw key code.</summary>
        public ushort Key;
        public KeyLabel Label;

        public SkyHookEvent(long timeTicks, EventType type, ushort key, KeyLabel label)
        {
            TimeTicks = timeTicks;
            Type = type;
            Key = key;
            Label = label;
        }

        public long GetTimeInTicks() => TimeTicks;
    }
}
