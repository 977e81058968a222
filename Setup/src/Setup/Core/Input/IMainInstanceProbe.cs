/*
 * Checks a URL and returns the outcome as a MainProbeResult.
 */
namespace Setup.Core.Input;

public interface IMainInstanceProbe
{
    MainProbeResult Probe(string url);
}
