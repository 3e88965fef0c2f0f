/*
 * Releases a semaphore only if its count is below maxCount, doing the check and the release under
 * one lock.
 */
namespace TordaRen.Common.Extensions;

public static class SemaphoreSlimExtensions
{
    public static void ReleaseIfNecessary(this SemaphoreSlim semaphore, int maxCount)
    {
        lock (semaphore)
        {
            if (semaphore.CurrentCount < maxCount)
            {
                semaphore.Release();
            }
        }
    }
}
