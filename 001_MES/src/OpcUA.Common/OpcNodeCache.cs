/*
 * Hands out one shared OpcNodeId per id string and namespace index, creating it on first request.
 * The concurrent dictionary lets several threads call it.
 */
using System.Collections.Concurrent;
using Opc.UaFx;

namespace OpcUA.Common;

public static class OpcNodeCache
{
    private static readonly ConcurrentDictionary<(string Value, int NamespaceIndex), OpcNodeId> _nodeIds = new();

    public static OpcNodeId GetOrCreate(string value, int namespaceIndex)
        => _nodeIds.GetOrAdd((value, namespaceIndex), key => new OpcNodeId(key.Value, key.NamespaceIndex));
}
