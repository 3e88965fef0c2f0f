/*
 * Turns an object's public properties into a multipart form body. From reads each non-null
 * property by reflection and makes one part value per property, while ToHttpContent adds them all
 * to a new MultipartFormDataContent on every call. String properties become text fields, and
 * AttachedTextFileInfo properties become text/plain file parts.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using TordaRen.Contract.Request.Report;
using System.Net.Http.Headers;
using System.IO;

namespace TordaRen.Infrastructure.Http.Models.Request.Body;

internal sealed class FormDataRequestBody : HttpRequestBody
{
    private readonly List<FormDataValue> _values;
    
    private FormDataRequestBody(List<FormDataValue> values)
    {
        _values = values;
    }

    public override HttpContent ToHttpContent()
    {
        var formData = new MultipartFormDataContent();
        foreach (var value in _values) value.AddTo(formData);
        return formData;
    }
    
    
    /// <summary>
    /// The declared property type must be exactly string or AttachedTextFileInfo. Any other
    /// non-null property, even one declared as object that holds a string, makes From throw
    /// InvalidOperationException; null properties are skipped.
    /// </summary>
    public static FormDataRequestBody From(object value)
    {
        var type = value.GetType();
        var values = new List<FormDataValue>();
        foreach (var property in type.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
        {
            var propertyValue = property.GetValue(value);
            if (propertyValue is null) continue;
            
            // Field names are the lower-cased property names, e.g. Email becomes email.
            values.Add(property.PropertyType switch
            {
                var t when t == typeof(string) => new StringFormDataValue(property.Name.ToLower(), (string)propertyValue),
                var t when t == typeof(AttachedTextFileInfo) => new TextFileFormDataValue((AttachedTextFileInfo)propertyValue),
                _ => throw new InvalidOperationException($"Unexpected form data property type: {property.PropertyType}")
            });
        }

        return new FormDataRequestBody(values);
    }
}

internal abstract class FormDataValue
{
    public abstract void AddTo(MultipartFormDataContent formData);
}

internal sealed class StringFormDataValue : FormDataValue
{
    private readonly string _name;
    private readonly string _value;
    
    public StringFormDataValue(string name, string value)
    {
        _name = name;
        _value = value;
    }

    public override void AddTo(MultipartFormDataContent formData)
    {
        formData.Add(new StringContent(_value), _name);
    }
}

internal sealed class TextFileFormDataValue : FormDataValue
{
    private readonly AttachedTextFileInfo _fileInfo;
    private byte[]? _content;

    public TextFileFormDataValue(AttachedTextFileInfo fileInfo)
    {
        _fileInfo = fileInfo;
    }

    public override void AddTo(MultipartFormDataContent formData)
    {
        // The stream is read once, from its current position, and the bytes are cached, so later
        // calls reuse them instead of reading an already consumed stream.
        if (_content is null)
        {
            using var ms = new MemoryStream();
            _fileInfo.FileStream.CopyTo(ms);
            _content = ms.ToArray();
        }

        // The part name comes from the file info's PropertyName, not from the reflected property,
        // so the two can differ.
        var byteArrayContent = new ByteArrayContent(_content)
        {
            Headers =
            {
                ContentDisposition = new ContentDispositionHeaderValue("form-data")
                {
                    Name = _fileInfo.PropertyName,
                    FileName = _fileInfo.FileName
                },
                ContentType = new MediaTypeHeaderValue("text/plain")
            }
        };

        formData.Add(byteArrayContent);
    }
}
