/*
 * Pairs an integer response code with a parsed response payload. A new instance starts with code 0
 * and a null payload.
 */
namespace IXVEVO.SmartHealthLib
{
    public class DeviceURLResponseResult
    {
        public int ResponseCode { get; set; }
        public DeviceULRResponsePayload ResponsePayload { get; set; }

        public DeviceURLResponseResult()
        {
            ResponseCode = 0;
            ResponsePayload = null;
        }
    }
}
