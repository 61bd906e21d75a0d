/*
 * Reports whether the locked target changed since the last Update, comparing keys with
 * Object.Equals; null means no target.
 */
using System;

namespace ProjectEeloo
{
    // Detects a change of target lock.
    public sealed class EelooTargetWatch
    {
        object current;

        public EelooTargetChange Update(object key)
        {
            if (Object.Equals(key, current)) return EelooTargetChange.Same;
            current = key;
            return key == null ? EelooTargetChange.Lost : EelooTargetChange.Changed;
        }

        public void Reset() { current = null; }
    }
}
