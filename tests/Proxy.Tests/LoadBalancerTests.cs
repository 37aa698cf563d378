/*
 * Unit tests that call LoadBalancer.PrioritizeEngines on in-memory data and check the engine order
 * in its results: round robin, sticky mode when the second argument is true, and the exceptions to
 * stickiness.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LoadBalancingLogic;
using Xunit;

namespace Proxy.Tests
{
    public class LoadBalancerTests
    {
        /// <summary>
        /// Three engine URIs whose host names sort as a, b, c.
        /// </summary>
        private static readonly Uri A = new Uri("https://a:4747"), B = new Uri("https://b:4747"), C = new Uri("https://c:4747");

        private static LoadBalancingData Data(string app, params Uri[] engines)
        {
            return new LoadBalancingData { AppName = app, GarvovexSenseEngines = engines.ToList() };
        }

        [Fact]
        public void RoundRobinRotatesThroughTheEnginesInNameOrder()
        {
            var balancer = new LoadBalancer();
            // Called four times with C, A, B, the first engine is A, B, C, then A again: the list
            // is sorted by name and rotated by one each call.
            var firsts = Enumerable.Range(0, 4).Select(_ => balancer.PrioritizeEngines(Data("app", C, A, B)).GarvovexSenseEngines.First()).ToList();
            Assert.Equal(new[] { A, B, C, A }, firsts);
            // The fifth call continues the rotation and starts at B, whatever order the input has.
            Assert.Equal(new[] { B, C, A }, balancer.PrioritizeEngines(Data("app", B, C, A)).GarvovexSenseEngines);
        }

        [Fact]
        public void StickyKeepsTheAppOnItsEngineUntilThatEngineLeaves()
        {
            var balancer = new LoadBalancer();
            var first = balancer.PrioritizeEngines(Data("app", A, B), true).GarvovexSenseEngines;
            Assert.Equal(new[] { A }, first);
            Assert.Equal(new[] { A }, balancer.PrioritizeEngines(Data("app", A, B), true).GarvovexSenseEngines);
            // Sticky mode keeps a single engine per app: "app" stays on A, and "other" goes to B.
            Assert.Equal(new[] { B }, balancer.PrioritizeEngines(Data("other", A, B), true).GarvovexSenseEngines);

            // Once A is gone, "app" is moved to one of the remaining engines and stays there.
            var moved = balancer.PrioritizeEngines(Data("app", B, C), true).GarvovexSenseEngines;
            Assert.Single(moved);
            Assert.Equal(moved, balancer.PrioritizeEngines(Data("app", B, C), true).GarvovexSenseEngines);
        }

        [Fact]
        public void HubAndSingleEngineAreNotMadeSticky()
        {
            var balancer = new LoadBalancer();
            // "__hub" keeps both engines, a lone engine is returned as it is, and null data gives
            // an empty list.
            Assert.Equal(2, balancer.PrioritizeEngines(Data("__hub", A, B), true).GarvovexSenseEngines.Count);
            Assert.Equal(new[] { A }, balancer.PrioritizeEngines(Data("x", A), true).GarvovexSenseEngines);
            Assert.Empty(balancer.PrioritizeEngines(null).GarvovexSenseEngines);
        }
    }
}
