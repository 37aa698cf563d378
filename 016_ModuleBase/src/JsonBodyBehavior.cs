/*
 * Replaces WCF's request formatter for WebInvoke operations that take at least one parameter not
 * bound from the URI template. The replacement matches the request URI against the template and
 * stores the match on the operation context. It fills each parameter from its bound variable
 * through the query string converter, or else deserializes the body with
 * DataContractJsonSerializer. A surrogate in that serializer turns a one-member JSON object into a
 * SessionUserAttribute. Only the request side changes; replies still go through the base
 * behavior's reply formatter, since SerializeReply here is never meant to be reached.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;

namespace ModuleBase
{
    /// <summary>
    /// Mono's DataContract JSON reader can't build an ISerializable type such as <see cref="SessionUserAttribute"/>
    /// (it calls its constructor without the SerializationInfo). A request body is read here instead, each
    /// attribute from the one-member object it is written as; the URI's variables are bound as WCF binds them.
    /// </summary>
    internal sealed class JsonBodyBehavior : WebHttpBehavior
    {
        protected override IDispatchMessageFormatter GetRequestDispatchFormatter(OperationDescription operation, ServiceEndpoint endpoint)
        {
            var invoke = operation.Behaviors.Find<WebInvokeAttribute>();
            var template = new UriTemplate(invoke?.UriTemplate ?? string.Empty);
            // UriTemplate reports variable names in upper case, which is why part names are
            // upper-cased before every lookup.
            var variables = template.PathSegmentVariableNames.Concat(template.QueryValueVariableNames).ToList();
            var parts = operation.Messages[0].Body.Parts;
            // WebGet operations (no WebInvoke) and operations bound wholly from the URI keep the
            // base formatter; example: template "users/{id}" with parts id and attribute gets the
            // custom Formatter, with part id alone it does not.
            return invoke == null || parts.All(part => variables.Contains(part.Name.ToUpperInvariant()))
                ? base.GetRequestDispatchFormatter(operation, endpoint)
                : new Formatter(template, endpoint.Address.Uri, parts, GetQueryStringConverter(operation));
        }

        private sealed class Formatter : IDispatchMessageFormatter
        {
            private readonly UriTemplate _template;
            private readonly Uri _baseAddress;
            private readonly MessagePartDescriptionCollection _parts;
            private readonly QueryStringConverter _converter;

            public Formatter(UriTemplate template, Uri baseAddress, MessagePartDescriptionCollection parts, QueryStringConverter converter)
            {
                _template = template;
                _baseAddress = baseAddress;
                _parts = parts;
                _converter = converter;
            }

            public void DeserializeRequest(Message message, object[] parameters)
            {
                // Match returns null for a URI that does not fit the template, and then every part
                // is read from the body; storing the match keeps UriTemplateMatch available to
                // later code as the base formatter would.
                var match = _template.Match(_baseAddress, message.Headers.To);
                WebOperationContext.Current.IncomingRequest.UriTemplateMatch = match;
                foreach (var part in _parts)
                {
                    var value = match?.BoundVariables[part.Name.ToUpperInvariant()];
                    // An empty message gives null for each part not taken from the URI; otherwise
                    // a fresh serializer with the surrogate reads the body as that part's type.
                    parameters[part.Index] = value != null
                        ? _converter.ConvertStringToValue(value, part.Type)
                        : message.IsEmpty ? null : new DataContractJsonSerializer(part.Type, new DataContractJsonSerializerSettings
                        {
                            UseSimpleDictionaryFormat = true, DataContractSurrogate = new AttributeSurrogate()
                        }).ReadObject(message.GetReaderAtBodyContents());
                }
            }

            /// <summary>
            /// Never called, because the base behavior builds reply formatters on its own.
            /// </summary>
            public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>Reads a <see cref="SessionUserAttribute"/> as a dictionary of its one attribute and value.</summary>
        private sealed class AttributeSurrogate : IDataContractSurrogate
        {
            /// <summary>
            /// UseSimpleDictionaryFormat makes the mapped Dictionary read a plain JSON object such
            /// as {"role":"admin"}.
            /// </summary>
            public Type GetDataContractType(Type type) => type == typeof(SessionUserAttribute) ? typeof(Dictionary<string, string>) : type;

            /// <summary>
            /// Example: {"role":"admin"} becomes new SessionUserAttribute("role", "admin"); an
            /// object with zero or two members makes Single throw and the request fails.
            /// </summary>
            public object GetDeserializedObject(object obj, Type targetType) =>
                targetType == typeof(SessionUserAttribute) && obj is Dictionary<string, string> read
                    ? new SessionUserAttribute(read.Keys.Single(), read.Values.Single())
                    : obj;

            /// <summary>
            /// The remaining members pass values through or return nothing, since the surrogate is
            /// only used for reading.
            /// </summary>
            public object GetObjectToSerialize(object obj, Type targetType) => obj;
            public object GetCustomDataToExport(MemberInfo memberInfo, Type dataContractType) => null;
            public object GetCustomDataToExport(Type clrType, Type dataContractType) => null;
            public void GetKnownCustomDataTypes(Collection<Type> customDataTypes) { }
            public Type GetReferencedTypeOnImport(string typeName, string typeNamespace, object customData) => null;
            public CodeTypeDeclaration ProcessImportedType(CodeTypeDeclaration typeDeclaration, CodeCompileUnit compileUnit) => typeDeclaration;
        }
    }
}
