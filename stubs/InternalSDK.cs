// Stand-in for the platform's internal SDK (not rebuilt): this build is never in test mode.
public class InternalSDK
{
    public bool isTestMode() { return false; }
}
