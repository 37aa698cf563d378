/*
 * Pairs an engine session with the handle and type of one object inside it. QixObject implements
 * IQixObject and nests QixProperties. Both classes are internal, so code outside this assembly
 * works only through the public interfaces.
 */
using Newtonsoft.Json;

namespace Scheduler.EngineWrapper.Model
{
    internal class QixObject : IQixObject
    {
        #region Constructors

        public QixObject(IEngineSDK engineSDK, IQixProperties properties)
        {
            this.EngineSDK = engineSDK;
            this.Properties = properties;
        }

        #endregion Constructors

        #region Properties

        public IEngineSDK EngineSDK { get; }

        public IQixProperties Properties { get; }

        #endregion Properties

        internal class QixProperties : IQixProperties
        {
            #region Constructors

            /// <summary>
            /// The public parameterless constructor and public setters let Json.NET create and fill
            /// this class from a reply.
            /// </summary>
            public QixProperties()
            {
            }

            #endregion Constructors

            #region Properties

            /// <summary>
            /// Json.NET maps the JSON name qHandle to Handle; this handle is the int passed to the
            /// IEngineSDK calls.
            /// </summary>
            [JsonProperty("qHandle")]
            public int Handle { get; set; }

            /// <summary>
            /// Json.NET maps the JSON name qType to Type.
            /// </summary>
            [JsonProperty("qType")]
            public string Type { get; set; }

            #endregion Properties
        }
    }

    public interface IQixObject
    {
        #region Properties

        IEngineSDK EngineSDK { get; }

        IQixProperties Properties { get; }

        #endregion Properties
    }

    public interface IQixProperties
    {
        #region Properties

        int Handle { get; set; }

        string Type { get; set; }

        #endregion Properties
    }
}
