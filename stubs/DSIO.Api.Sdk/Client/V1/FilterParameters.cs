// Stand-in for the Sirona sensor service SDK's filter parameter types (DSIO.Api.Sdk.Client.V1):
// plain get/set classes with parameterless constructors (the callers store them in LiteDB).
using System.Text.Json.Serialization;

namespace DSIO.Api.Sdk.Client.V1;

public class SupremeFilterParameters
{
    [JsonConverter(typeof(JsonStringEnumConverter<TaskNames>))]
    public enum TaskNames
    {
        Standard
    }

    public TaskNames Task { get; set; }

    // Sharpening strength in percent (0 = none).
    public float Sharpness { get; set; }
}

public class AEFilterParameters
{
    [JsonConverter(typeof(JsonStringEnumConverter<TaskNames>))]
    public enum TaskNames
    {
        Standard
    }

    public TaskNames Task { get; set; }

    // Sharpening strength in percent (0 = none).
    public float Sharpness { get; set; }
}

public class SelectFilterParameters
{
    [JsonConverter(typeof(JsonStringEnumConverter<EnhancementModes>))]
    public enum EnhancementModes
    {
        NaturalGray
    }

    public EnhancementModes EnhancementMode { get; set; }
}
