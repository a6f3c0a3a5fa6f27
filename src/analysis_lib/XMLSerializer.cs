/*
 * Writes an object of type T to a file as XML and reads it back, creating a new XmlSerializer on
 * each call; saving overwrites any file already at the path.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace vellefen;

/// <summary>Saves and loads a tracking file of type <typeparamref name="T"/> as XML.</summary>
public static class XMLSerializer<T> where T : class
{
    public static void Save(T value, string Path)
    {
        using (StreamWriter file = new StreamWriter(Path))
        {
            var serializer = new XmlSerializer(typeof(T));
            serializer.Serialize(file, value);
        }
    }

    public static T Load(string Path)
    {
        using (StreamReader file = new StreamReader(Path))
        {
            var serializer = new XmlSerializer(typeof(T));
            // A root that deserialises to null raises InvalidOperationException, so Load never
            // hands null to its caller.
            return serializer.Deserialize(file) as T ?? throw new InvalidOperationException($"Failed to deserialize {typeof(T).Name}");
        }
    }
}
