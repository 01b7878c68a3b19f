/*
 * Passes only defined modes to the supplied delegate and returns its exit code; any other mode
 * returns 2 without calling it.
 */
using System;

namespace QuavoLio.Compatibility.Host;

internal sealed class CompatibilityHostDispatcher
{
    private readonly Func<CompatibilityHostMode, int> run;

    public CompatibilityHostDispatcher(Func<CompatibilityHostMode, int> run)
    {
        this.run = run ?? throw new ArgumentNullException(nameof(run));
    }

    public int Run(CompatibilityHostMode mode) =>
        Enum.IsDefined(mode)
            ? run(mode)
            : 2;
}
