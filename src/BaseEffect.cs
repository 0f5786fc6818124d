/*
 * Common base for effects: subclasses implement Execute to return a CrowdResponse, and
 * CreateResponse builds one carrying the stored request's ID with a status and optional message.
 */
namespace BepinControl.Effects
{
    public abstract class BaseEffect
    {
        protected readonly ControlClient client;
        protected readonly CrowdRequest request;

        public abstract CrowdResponse Execute();

        protected BaseEffect(ControlClient client, CrowdRequest request)
        {
            this.client = client;
            this.request = request;
        }

        protected CrowdResponse CreateResponse(CrowdResponse.Status status, string message = "")
        {
            return new(request.GetReqID(), status, message);
        }
    }
}
