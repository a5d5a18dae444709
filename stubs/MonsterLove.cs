// Stand-in for MonsterLove.StateMachine, the state-machine library the game runs its controller
// on, which cannot be had here. Plain: holds the current state and changes it.
using System;

namespace MonsterLove.StateMachine
{
    public class StateMachine<T> where T : struct, Enum
    {
        public T State { get; private set; }

        public StateMachine(T initial) => State = initial;

        public void ChangeState(T newState) => State = newState;
    }
}
