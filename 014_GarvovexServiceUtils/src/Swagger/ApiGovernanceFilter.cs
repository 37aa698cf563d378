/*
 * Reads the list of excluded relative paths from the contract file in the application's base
 * directory, the first time any filter instance runs, and keeps it in one static set shared by all
 * instances. Each operation whose route matches an entry gets the exclusion extension set to true.
 * Matching trims leading and trailing slashes and ignores case. An absent file gives an empty set,
 * so no operation is tagged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.OpenApi;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Garvovex.ServiceUtils.Swagger
{
    /// <summary>
    /// Marks the operations that the API contract file (api-contract.json beside the service, a
    /// JSON object {"excluded": ["relative/path", ...]}) excludes from API governance. Without
    /// that file no operation is marked.
    /// </summary>
    public class ApiGovernanceFilter : IOperationFilter
    {
        public const string ContractFileName = "api-contract.json";
        public const string ExcludedExtension = "x-api-governance-excluded";

        /// <summary>
        /// Lazy is built with its default thread-safe mode, so concurrent first calls to Apply read
        /// the file only once.
        /// </summary>
        private static readonly Lazy<HashSet<string>> Excluded = new Lazy<HashSet<string>>(ReadExcluded);

        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            var path = context.ApiDescription.RelativePath ?? string.Empty;
            // Trimming both sides makes "/api/items/" and "api/items" hit the same entry; route
            // parameters stay as written, so an entry must read "api/items/{id}" to match that
            // template.
            if (Excluded.Value.Contains(path.Trim('/')))
            {
                // Setting one key adds to any extensions already present instead of replacing
                // them.
                operation.Extensions ??= new Dictionary<string, IOpenApiExtension>();
                operation.Extensions[ExcludedExtension] = new JsonNodeExtension(true);
            }
        }

        private static HashSet<string> ReadExcluded()
        {
            var file = Path.Combine(AppContext.BaseDirectory, ContractFileName);
            // OrdinalIgnoreCase lets "API/Items" in the file match the route "api/items".
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(file))
            {
                return result;
            }

            // A file whose JSON is null, or that has no "excluded" key, reaches the loop as an
            // empty sequence through the null checks.
            var contract = JsonConvert.DeserializeObject<Contract>(File.ReadAllText(file));
            foreach (var path in contract?.Excluded ?? Enumerable.Empty<string>())
            {
                result.Add(path.Trim('/'));
            }

            return result;
        }

        private class Contract
        {
            public List<string> Excluded { get; set; }
        }
    }
}
