namespace ChatManagerShared
{
    /// <summary>Hands out unique ids that rise with every call, from any thread.</summary>
    public static class IdGenerator2
    {
        private static long last;

        public static long NextId()
        {
            while (true)
            {
                long seen = Interlocked.Read(ref last);
                long next = Math.Max(DateTime.UtcNow.Ticks, seen + 1);
                if (Interlocked.CompareExchange(ref last, next, seen) == seen)
                    return next;
            }
        }
    }
}
