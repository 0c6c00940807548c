/*
 * Tells Newtonsoft.Json which members to serialize: public properties for anonymous types,
 * otherwise public instance fields plus non-public fields marked SerializeField.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using UnityEngine;

namespace FFSPeak.Network;

public class UnityFieldContractResolver : DefaultContractResolver
{
    protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
    {
        var property = base.CreateProperty(member, memberSerialization);

        // Every chosen member is forced readable and writable, whatever the base resolver decided,
        // so private and readonly fields can be read and assigned.
        property.Writable = true;
        property.Readable = true;

        return property;
    }

    protected override List<MemberInfo> GetSerializableMembers(Type objectType)
    {
        // Handle anonymous types
        if (objectType.Name.Contains("AnonymousType"))
        {
            // Anonymous types hold their data in public properties, so properties are used instead
            // of fields; the check matches any type name containing AnonymousType.
            return objectType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Cast<MemberInfo>()
                .ToList();
        }

        // Handle readonly fields and avoid the base class filtering issue
        return objectType.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            .Where(f => f.IsPublic || f.GetCustomAttribute<SerializeField>() != null)
            .Cast<MemberInfo>()
            .ToList();
    }
}
