/*
 * Collects three kinds of steps and applies them when Build creates a client. Handler
 * configurators adjust one new HttpClientHandler, handlers then wrap it, and client configurators
 * finally adjust the HttpClient. The lists are kept, so each Build call produces a fresh handler
 * chain and client from the same steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace Garvovex.ServiceUtils.Http
{
    public class HttpClientBuilder
    {
        private readonly List<Func<HttpClient, HttpClient>> _configurators = new List<Func<HttpClient, HttpClient>>();

        private readonly List<Func<HttpMessageHandler, HttpMessageHandler>> _handlers = new List<Func<HttpMessageHandler, HttpMessageHandler>>();

        private readonly List<Func<HttpClientHandler, HttpClientHandler>> _handlerConfigurators = new List<Func<HttpClientHandler, HttpClientHandler>>();

        public HttpClientBuilder AddClientConfigurator(Func<HttpClient, HttpClient> clientConfigurator)
        {
            _configurators.Add(clientConfigurator);

            return this;
        }

        public HttpClientBuilder AddHandler(Func<HttpMessageHandler, HttpMessageHandler> handler)
        {
            _handlers.Add(handler);

            return this;
        }

        public HttpClientBuilder AddHandlerConfigurator(Func<HttpClientHandler, HttpClientHandler> handlerConfigurator)
        {
            _handlerConfigurators.Add(handlerConfigurator);

            return this;
        }

        public HttpClient Build()
        {
            HttpClient client;

            // With no handler steps the client keeps HttpClient's own default handler.
            if (_handlerConfigurators.Any() || _handlers.Any())
            {
                var clientHandler = new HttpClientHandler();

                // Each configurator's return value is passed on, so a configurator may replace the
                // handler as well as modify it.
                HttpMessageHandler handler = _handlerConfigurators.Aggregate(clientHandler, (innerHandler, configurator) =>
                {
                    return configurator(innerHandler);
                });

                // Each handler wraps the chain built so far, so the last one added is outermost:
                // AddHandler(A) then AddHandler(B) yields B(A(clientHandler)), and requests pass
                // through B first.
                handler = _handlers.Aggregate(handler, (innerHandler, configurator) =>
                {
                    return configurator(innerHandler);
                });

                client = new HttpClient(handler);
            }
            else
            {
                client = new HttpClient();
            }

            client = _configurators.Aggregate(client, (innerClient, configurator) =>
            {
                return configurator(innerClient);
            });

            return client;
        }
    }
}
