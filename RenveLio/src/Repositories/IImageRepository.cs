/*
 * Declares image storage with metadata. Adding an image returns a string id, which reads, deletes
 * and metadata updates then take. It also covers search by session criteria, deletion by age and
 * an enum migration.
 */
using RenveLio.Entities;
using RenveLio.Models.Input;
using FluentResults;

namespace RenveLio.Repositories;

public interface IImageRepository
{
    string AddImage(Stream stream, ImageMetadata imageMetadata);
    void DeleteByAge(int days, bool uploadedOnly);
    Result DeleteById(string id);
    Result<(Stream Content, ImageMetadata Metadata)> GetImageById(string id);
    IEnumerable<(string Id, ImageMetadata Metadata)> Search(CaptureSessionCriteria criteria);
    Result UpdateMetadata(string id, ImageMetadata imageMetadata);
    void MigrateEnumMountTypes();
}
