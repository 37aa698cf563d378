/*
 * Turns a REST method's verb and URI template into a compiled regex and matches incoming requests
 * against it. The constructor reads the method's parameters and attributes once. MatchRequest then
 * checks the verb, strips any query string and matches the path. On success it builds an
 * IRestMethodInstance whose arguments are the captured placeholder strings, taken in parameter
 * order. Without a logging attribute, audit is off and the use case is UseCase.Undefined.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using Proxy.Core.Connection;
using Garvovex.Sense.Common.Communication.REST.Server;
using Garvovex.Sense.Common.Logging;

namespace Proxy.Api
{
    [System.Diagnostics.DebuggerDisplay("Verb: {Verb}; UriTemplate: {UriTemplate}; Method: {Method.Name}")]
    public class ParsedRestMethod : IParsedRestMethod
    {
        public ParsedRestMethod(MethodInfo method, RESTMethodAttribute restAttribute, RESTMethodLoggingAttribute loggingAttribute)
        {
            Method = method;
            MethodParameters = Method.GetParameters();
            Verb = restAttribute.Method;
            UriTemplate = restAttribute.URITemplate;
            UriMatcher = UriTemplateToRegex(UriTemplate);
            AuditActivityEnabled = loggingAttribute?.AuditActivityLog ?? false;
            LoggingUseCase = loggingAttribute?.UseCase ?? UseCase.Undefined;
        }

        MethodInfo Method { get; }
        ParameterInfo[] MethodParameters { get; }

        HTTPMethod Verb { get; }
        string UriTemplate { get; }
        Regex UriMatcher { get; }

        bool AuditActivityEnabled { get; }
        UseCase LoggingUseCase { get; }

        public bool MatchRequest(Request request, out IRestMethodInstance restMethodInstance)
        {
            restMethodInstance = null;

            // The enum name is compared case-insensitively, so a lowercase verb in the request
            // still matches.
            if (!Verb.ToString().Equals(request.Headers.Verb, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var path = request.Headers.Path.TrimStart('/');
            var queryStringIndex = path.IndexOf("?", StringComparison.Ordinal);
            // Only a "?" after the first character cuts the path, e.g. "items/5?x=1" becomes
            // "items/5".
            path = queryStringIndex > 0 ? path.Substring(0, queryStringIndex) : path;

            var matches = UriMatcher.Matches(path);
            if (matches.Count != 1)
            {
                return false;
            }

            var match = matches[0];

            // Groups.Count includes the whole-match group 0 as well as one named group per
            // placeholder.
            if (match.Groups.Count != MethodParameters.Length)
            {
                return false;
            }

            List<object> methodParameters = new List<object>();
            foreach (var param in MethodParameters)
            {
                // Arguments are looked up by parameter name and passed as strings; a name with no
                // matching group yields an empty string.
                methodParameters.Add(match.Groups[param.Name].Value);
            }

            restMethodInstance = new RestMethodInstance(path, Method, Verb, LoggingUseCase, AuditActivityEnabled, methodParameters);
            return true;
        }

        private static Regex UriTemplateToRegex(string uriTemplate)
        {
            // For example "/a/{x}/b/{y}" becomes "^a/(?<x>.*?)/b/(?<y>.*?)$". The lazy groups can
            // still cross slashes, so "a/1/2/b/3" gives x = "1/2" and y = "3".
            uriTemplate = "^" + uriTemplate
                .TrimStart('/')
                .Replace("{", "(?<")
                .Replace("}", ">.*?)")
            + "$";

            return new Regex(uriTemplate, RegexOptions.Compiled);
        }
    }
}
