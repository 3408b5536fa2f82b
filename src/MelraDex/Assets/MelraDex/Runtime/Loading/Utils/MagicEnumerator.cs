/*
 * Wraps a coroutine enumerator and forwards MoveNext, Current and Reset, recording when MoveNext
 * returns false so Ended can report it. It also carries a priority value and exposes the routine's
 * ToString as Signature.
 */
using System.Collections;

public class MagicEnumerator : IEnumerator
{
    private IEnumerator routine;
    private bool hasEnded = false;

    public int priority = 0;

    public MagicEnumerator(IEnumerator enumerator, int prio = 0)
    {
        routine = enumerator;
        priority = prio;
    }

    public object Current => routine.Current;

    public string Signature => routine.ToString();

    public bool MoveNext()
    {
        bool res = routine.MoveNext();
        if (res == false)
        {
            hasEnded = true;
        }
        return res;
    }

    public void Reset()
    {
        routine.Reset();
        hasEnded = false;
    }

    public bool Ended => hasEnded;
}
