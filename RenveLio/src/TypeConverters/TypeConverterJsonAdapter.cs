/*
 * Lets System.Text.Json write any type marked with a TypeConverter attribute as a JSON string,
 * using that type's TypeDescriptor converter in both directions. The factory builds a
 * TypeConverterJsonAdapter<T> closed over each such type.
 */
namespace RenveLio.TypeConverters;

using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

public class TypeConverterJsonAdapter<T> : JsonConverter<T>
{
    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var converter = TypeDescriptor.GetConverter(typeToConvert);
        // The token must be a JSON string or null; GetString throws for numbers, objects and other
        // token kinds.
        var stringValue = reader.GetString();
        return (T) converter.ConvertFromString(stringValue);
    }
    
    public override void Write(Utf8JsonWriter writer, T objectToWrite, JsonSerializerOptions options)
    {
        // The converter is looked up from the runtime instance, so a derived type's own converter
        // is used.
        var converter = TypeDescriptor.GetConverter(objectToWrite);
        var serialized = converter.ConvertToString(objectToWrite);
        
        writer.WriteStringValue(serialized);
    }

    public override bool CanConvert(Type typeToConvert)
    {
        return typeToConvert.GetCustomAttributes<TypeConverterAttribute>(true).Any();
    }
}

public class TypeConverterJsonAdapter : TypeConverterJsonAdapter<object>;

public class TypeConverterJsonAdapterFactory : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert)
    {
        return typeToConvert.GetCustomAttributes<TypeConverterAttribute>(true).Any();
    }

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
    {
        var converterType = typeof(TypeConverterJsonAdapter<>).MakeGenericType(typeToConvert);
        // A new adapter is created on each call, closed over the exact type being converted.
        return (JsonConverter)Activator.CreateInstance(converterType);
    }
}
