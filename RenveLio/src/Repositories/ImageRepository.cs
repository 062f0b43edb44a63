/*
 * Stores captured images as files in LiteDB file storage, with an ImageMetadata object serialized
 * as each file's metadata document. Images are added under a random GUID id, read back, deleted
 * one at a time or by age, and have their metadata replaced. Search turns the criteria into a list
 * of LiteDB query expressions, joins them with And when there is more than one, and returns
 * matches newest first. A migration pass rewrites older mount layout strings into display form
 * across every stored file.
 */
using RenveLio.Entities;
using RenveLio.Models.Enums;
using RenveLio.Models.Input;
using FluentResults;
using LiteDB;

namespace RenveLio.Repositories;

public class ImageRepository(ILiteStorage<string> fileStorage) : IImageRepository
{
  private readonly ILiteStorage<string> _fileStorage = fileStorage;
  
  public string AddImage(Stream stream, ImageMetadata imageMetadata)
  {
    // Rewinds so the upload reads from the start even if the caller already wrote to or read the
    // stream; the stream must therefore be seekable.
    stream.Position = 0;
    // A new GUID string becomes the file id, so repeated uploads with the same file name get
    // separate entries.
    var id = Guid.NewGuid().ToString();
    _fileStorage.Upload(id, imageMetadata.FileName, stream, BsonMapper.Global.ToDocument(imageMetadata));
    return id;
  }

  public Result<(Stream Content, ImageMetadata Metadata)> GetImageById(string id)
  {
    var fileInfo = _fileStorage.FindById(id);
    if (fileInfo is null)
    {
      return Result.Fail("Image not found");
    }
    
    var metadata = BsonMapper.Global.Deserialize<ImageMetadata>(fileInfo.Metadata);

    // The returned stream is opened on the stored file and is left for the caller to dispose.
    return (fileInfo.OpenRead(), metadata);
  }

  public void DeleteByAge(int days, bool uploadedOnly)
  {
    // The cutoff uses local time: with days = 7, files whose metadata DateTime is earlier than
    // seven days before now are deleted.
    List<BsonExpression> filters =
    [
      Query.LT("metadata.DateTime", DateTime.Now.AddDays(-days))
    ];

    if (uploadedOnly)
    {
      filters.Add(Query.EQ("metadata.Uploaded", true));
    }

    var query = filters.Count == 1
      ? filters[0]
      : Query.And(filters.ToArray());
    
    // Matches are collected into a list first, so the deletes run only after the find has been
    // fully read.
    _fileStorage
      .Find(query)
      .ToList()
      .ForEach(file => _fileStorage.Delete(file.Id));
  }
  
  public Result DeleteById(string id)
  {
    // Delete returns false when no file has this id, which is reported as a failed Result.
    var result = _fileStorage.Delete(id);
    if (!result)
    {
      return Result.Fail("Image not found");
    }

    return Result.Ok();
  }
  
  public Result UpdateMetadata(string id, ImageMetadata imageMetadata)
  {
    // Replaces the whole metadata document, so every field of imageMetadata is written, not only
    // the changed ones.
    var result = _fileStorage.SetMetadata(id, BsonMapper.Global.ToDocument(imageMetadata));
    if (!result)
    {
      return Result.Fail("Image not found");
    }
    
    return Result.Ok();
  }

  public IEnumerable<(string Id, ImageMetadata Metadata)> Search(CaptureSessionCriteria criteria)
  {
    List<BsonExpression> expressions = [];

    if (criteria.PatientId is not null)
    {
      expressions.Add(Query.EQ("metadata.PatientId", criteria.PatientId));
    }

    if (criteria.MountId is not null)
    {
      expressions.Add(Query.EQ("metadata.MountId", criteria.MountId));
    }
    
    if (!string.IsNullOrEmpty(criteria.FirstName))
    {
      FilterName(criteria.FirstName, "FirstName", expressions);
    }
    
    if (!string.IsNullOrEmpty(criteria.LastName))
    {
      FilterName(criteria.LastName, "LastName", expressions);
    }

    // A null or false IncludeUploaded both restrict results to images not yet uploaded.
    if (criteria.IncludeUploaded != true)
    {
      expressions.Add(Query.EQ("metadata.Uploaded", false));
    }

    if (criteria.DateTime is not null)
    {
      FilterDate(criteria.DateTime.Value, criteria.DateFilterType, expressions);
    }

    // Unless IncludeCalibration is true, files whose FirstName equals the calibration marker name
    // are excluded.
    if (criteria.IncludeCalibration != true)
    {
      expressions.Add(Query.Not("metadata.FirstName", CaptureSessionCriteria.CalibrationFirstName));
    }

    IEnumerable<LiteFileInfo<string>> files;
    
    // With IncludeUploaded and IncludeCalibration both true and no other criteria, no filter
    // exists and every file is returned.
    if (expressions.Count == 0)
    {
      files = _fileStorage.FindAll();
    }
    else
    {
      var query = expressions.Count == 1
        ? expressions.First()
        : Query.And(expressions.ToArray());

      files = _fileStorage.Find(query);
    }

    // Sorting by DateTime descending puts the newest captures first; the sort is evaluated when
    // the caller enumerates the result.
    return files
      .Select(file => (file.Id,
        Metadata: BsonMapper.Global.Deserialize<ImageMetadata>(file.Metadata)))
      .OrderByDescending(data => data.Metadata.DateTime);
  }

  /// <summary>
  /// Passes every file's MountLayout through ConvertDeprecatedMountLayout. Values already in
  /// display form without underscores, such as "2 BW/PA" or "Pano", come back unchanged, so a
  /// second run leaves them as they are.
  /// </summary>
  public void MigrateEnumMountTypes()
  {
    _fileStorage
      .FindAll()
      .ToList()
      .ForEach(file =>
      {
        var metadata = BsonMapper.Global.Deserialize<ImageMetadata>(file.Metadata);
        
        // Files whose metadata does not deserialize to an object are left untouched.
        if (metadata is not null)
        {
          metadata.MountLayout = ConvertDeprecatedMountLayout(metadata.MountLayout);
          _fileStorage.SetMetadata(file.Id, BsonMapper.Global.ToDocument(metadata));
        }
      });
  }
  
  private static void FilterName(string value, string metadataFieldName, List<BsonExpression> expressions)
  {
    // A trailing * turns the value into a prefix match: "Ann*" becomes StartsWith "Ann", while
    // "Ann" must match exactly.
    expressions.Add(!value.EndsWith("*")
      ? Query.EQ($"metadata.{metadataFieldName}", value)
      : Query.StartsWith($"metadata.{metadataFieldName}", value[..^1]));
  }
  
  private void FilterDate(DateTime dateTime, DateFilterType? filterType, List<BsonExpression> expressions)
  {
    // A null filter type adds no expression, so the date is ignored.
    switch (filterType)
    {
      case DateFilterType.On:
      {
        // On covers the whole calendar day, from midnight inclusive to the next midnight
        // exclusive, so a 14:30 capture on that day matches.
        expressions.Add(Query.GTE("metadata.DateTime", dateTime.Date));
        expressions.Add(Query.LT("metadata.DateTime", dateTime.Date.AddDays(1)));
        break;
      }
      case DateFilterType.After:
      {
        // After and Before compare against midnight of the given date, dropping any time part of
        // dateTime.
        expressions.Add(Query.GT("metadata.DateTime", dateTime.Date));
        break;
      }
      case DateFilterType.Before:
      {
        expressions.Add(Query.LT("metadata.DateTime", dateTime.Date));
        break;
      }
    }
  }

  /// <summary>
  /// Four old names are mapped explicitly. Otherwise a leading underscore is dropped and the
  /// remaining underscores become spaces, so "_FMX_18" becomes "FMX 18" and "BW_4" becomes "BW 4".
  /// </summary>
  private string ConvertDeprecatedMountLayout(string mountLayout)
  {
    if (mountLayout == "_2_BW_PA")
    {
      return "2 BW/PA";
    }
    
    if (mountLayout == "_4_BW_PA")
    {
      return "4 BW/PA";
    }

    if (mountLayout == "PANO")
    {
      return "Pano";
    }
    
    if (mountLayout == "GRID")
    {
      return "Grid";
    }

    if (mountLayout.StartsWith("_"))
    {
      return mountLayout[1..].Replace("_", " ");
    }
    
    return mountLayout.Replace("_", " ");
  }
}
