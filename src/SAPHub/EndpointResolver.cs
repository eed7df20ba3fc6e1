/*
 * Maps endpoint names to URIs from the "endpoints" configuration section, resolving relative
 * entries against the "default" entry.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;

namespace SAPHub;

public class EndpointResolver
{
    private readonly Dictionary<string, string> _endpoints = new();

    public EndpointResolver(IConfiguration configuration)
    {
        configuration.Bind("endpoints", _endpoints);
    }

    public Uri GetEndpoint(string name)
    {
        Uri uri = null;
        bool fallback = false;

        if (_endpoints.TryGetValue(name, out var endpoint))
        {
            // Only values starting with "http" count as absolute; any other value is relative and
            // is later combined with the "default" base.
            uri = endpoint.StartsWith("http") ? 
                new Uri(endpoint, UriKind.Absolute) : 
                new Uri(endpoint, UriKind.Relative);
        }

        // An unknown name returns the "default" entry itself, which must exist and be absolute, or
        // the indexer or Uri constructor throws.
        if (uri == null)
        {
            uri = new Uri(_endpoints["default"]);
            fallback = true;
        }

        if (uri.IsAbsoluteUri || fallback)
        {
            return uri;
        }
            
        return new Uri(new Uri(_endpoints["default"]), uri);
    }
}
