/*
 * Holds one timing entry read from JSON, with one settable property per JSON key, so a
 * deserializer can fill it key by key. The property names are written exactly as the keys appear.
 */
using System.Text.Json.Serialization;

namespace RenderGet.Core;

public class ResultResponseResource
{
    /// <summary>
    /// The serializer builds the object through this empty constructor and then assigns each
    /// matching key through the public setters.
    /// </summary>
    [JsonConstructor]
    public ResultResponseResource()
    {
    }

    /// <summary>
    /// Any numeric key absent from the JSON leaves its property at 0.
    /// </summary>
    public double connectEnd { get; set; }

    public double connectStart { get; set; }

    public double decodedBodySize { get; set; }

    public double domainLookupEnd { get; set; }

    public double domainLookupStart { get; set; }

    public double duration { get; set; }

    public double encodedBodySize { get; set; }

    /// <summary>
    /// Text properties stay null when their key is absent or holds JSON null.
    /// </summary>
    public string entryType { get; set; }

    public double fetchStart { get; set; }

    public string initiatorType { get; set; }

    public string name { get; set; }

    public string nextHopProtocol { get; set; }

    public double redirectEnd { get; set; }

    public double redirectStart { get; set; }

    public double responseEnd { get; set; }

    public double responseStart { get; set; }

    public double secureConnectionStart { get; set; }

    public double startTime { get; set; }

    public double transferSize { get; set; }

    public double workerStart { get; set; }
}
