using Garvovex.Sense.JsonRpc;
using Scheduler.EngineWrapper.Model;

namespace Scheduler.EngineWrapper
{
    internal partial class EngineSDK
    {
        /// <summary>
        /// Reads the object reference an engine call returns under "qReturn" ({qType, qHandle}) as an
        /// object of this connection.
        /// </summary>
        private IQixObject DeserializeQixObject(Response response)
        {
            var properties = Deserialize<QixObject.QixProperties>(response);
            return properties == null ? null : new QixObject(this, properties);
        }
    }
}
