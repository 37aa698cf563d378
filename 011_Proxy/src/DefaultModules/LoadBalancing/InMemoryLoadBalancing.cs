/*
 * Runs engine prioritization in-process. One LoadBalancer, created in the constructor, is called
 * synchronously through the caller's async handler. The sticky flag comes from the connection's
 * virtual proxy settings, and failures go to the module-loader log.
 */
using System;
using System.Reflection;
using Proxy.Core;
using Proxy.Util;
using Garvovex.Sense.Common;
using Garvovex.Sense.ExtendedFramework.Extensions;
using Garvovex.Sense.Logging;
using LoadBalancingLogic;

namespace Proxy.DefaultModules.LoadBalancing
{
    public class InMemoryLoadBalancing : IMemoryLoadBalancing
    {
        private readonly LoadBalancer _loadBalancer;

        private static readonly Type _declaringType = MethodBase.GetCurrentMethod().DeclaringType;
        private readonly IQSLog _systemLog;

        public InMemoryLoadBalancing(IQSLogManager logManager)
        {
            _systemLog = logManager.GetLogger(Facility.ModuleLoader, _declaringType);
            _loadBalancer=new LoadBalancer();
        }


        public void PrioritizeEngines(AsyncHandler<LoadBalancingData> asyncHandler, LoadBalancingData loadBalancingData)
        {
            // The sticky setting is read from the connection on every call, so each request uses
            // the settings of its own virtual proxy.
            asyncHandler.CallSync(()=> _loadBalancer.PrioritizeEngines(loadBalancingData, asyncHandler.ConnectionData.VirtualProxy.Settings.UseStickyLoadBalancing), ex =>  _systemLog.Error("Fatal error; InMemoryLoadBalancing.PrioritizeEngines", ex));
        }
    }
}
