/*
 * Serializes machine-wide operations across processes through a named global mutex. Its ACL grants
 * full control only to LocalSystem and built-in Administrators. Acquire creates or opens the mutex
 * and waits up to the timeout, three minutes by default. It returns a lease whose Dispose releases
 * and closes the mutex once.
 */
namespace QuavoLio.Compatibility.Platform;

using System.Security.AccessControl;
using System.Security.Principal;

internal static class CompatibilityMachineOperationLock
{
    private const string Name = @"Global\LansaNor.QuavoLio.Compatibility.MachineOperation";

    public static IDisposable Acquire() => Acquire(Name, TimeSpan.FromMinutes(3));

    internal static IDisposable Acquire(string name, TimeSpan timeout) =>
        Acquire(name, timeout, CreateSecurity());

    internal static IDisposable Acquire(
        string name,
        TimeSpan timeout,
        MutexSecurity security)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(security);
        if (timeout < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(timeout));
        // The mutex is not taken at creation, and whether it was newly created is ignored, so
        // ownership always comes from the wait below.
        var mutex = MutexAcl.Create(false, name, out _, security);
        var ownsMutex = false;
        try
        {
            try
            {
                // WaitOne returns false when the timeout elapses; a zero timeout makes a single
                // attempt.
                ownsMutex = mutex.WaitOne(timeout);
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex means the previous owner exited without releasing it; this
                // thread still gains ownership, so it counts as acquired.
                ownsMutex = true;
            }

            if (!ownsMutex)
                throw new TimeoutException(
                    "Another compatibility machine operation is still running.");
            return new Lease(mutex);
        }
        catch
        {
            // The TimeoutException thrown above lands here, so the unowned handle is closed before
            // rethrowing.
            if (!ownsMutex) mutex.Dispose();

            throw;
        }
    }

    internal static MutexSecurity CreateSecurity()
    {
        var security = new MutexSecurity();
        // Protection drops inherited entries, so only the two rules added below apply.
        security.SetAccessRuleProtection(
            isProtected: true,
            preserveInheritance: false);
        AddRule(security, WellKnownSidType.LocalSystemSid);
        AddRule(security, WellKnownSidType.BuiltinAdministratorsSid);
        return security;
    }

    private static void AddRule(
        MutexSecurity security,
        WellKnownSidType sid) =>
        security.AddAccessRule(new MutexAccessRule(
            new SecurityIdentifier(sid, null),
            MutexRights.FullControl,
            AccessControlType.Allow));

    private sealed class Lease(Mutex mutex) : IDisposable
    {
        private Mutex? value = mutex;

        public void Dispose()
        {
            // The exchange makes Dispose idempotent: a second call sees null and returns.
            // ReleaseMutex must run on the thread that acquired the mutex.
            var mutex = Interlocked.Exchange(ref value, null);
            if (mutex is null) return;
            mutex.ReleaseMutex();
            mutex.Dispose();
        }
    }
}
