namespace BepinControl
{
    public delegate CrowdResponse CrowdDelegate(ControlClient client, CrowdRequest req);

    public class CrowdDelegates
    {
        // Milliseconds that an effect waits for the host, under Crowd Control's own 5 s
        public static readonly int SERVER_TIMEOUT = 3000;
    }
}
