namespace System.Threading
{
    /// <summary>
    /// A gate that one caller at a time can take; taking and freeing it are single Interlocked
    /// exchanges, so it needs no lock of its own.
    /// </summary>
    internal sealed class AsyncBlocker
    {
        const int FREE = 0;
        const int TAKEN = 1;

        int _state = FREE;

        /// <summary>
        /// Takes the gate; true only if it was free.
        /// </summary>
        public bool Start() => Interlocked.CompareExchange(ref _state, TAKEN, FREE) == FREE;

        /// <summary>
        /// Frees the gate; true only if it was taken.
        /// </summary>
        public bool Stop() => Interlocked.CompareExchange(ref _state, FREE, TAKEN) == TAKEN;

        /// <summary>
        /// Hands a taken gate back, for a start that took it and then did not run.
        /// </summary>
        public void ReleaseWhenTaken() => Interlocked.CompareExchange(ref _state, FREE, TAKEN);
    }
}
