/*
 * Gives each new instance a sequence number starting at 1, taken from a static counter under a
 * lock so concurrent constructors get distinct numbers.
 */
namespace Pellara.Office365
{
    public class LockObject
    {
        private static int _lockTotalNumber = 0;
        private static object _lockObj = new object();

        public readonly int LockNumber;

        public LockObject()
        {
            lock (_lockObj)
            {
                _lockTotalNumber++;
                LockNumber = _lockTotalNumber;
            }
        }
    }
}
