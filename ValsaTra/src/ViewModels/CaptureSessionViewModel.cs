/*
 * Wraps one capture session search result for display by copying its patient and mount fields into
 * init-only properties and its images into an observable collection. Removals from that collection
 * are written back to the wrapped result's image list, so an image deleted in the UI also leaves
 * the underlying result. Additions are not written back, and neither are replacements. Equality
 * and hashing use only the patient and mount fields, so two view models over different sessions
 * with matching fields compare equal.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using RenveLio.Models.Output;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ValsaTra.ViewModels;

public partial class CaptureSessionViewModel : ObservableObject
{
    public CaptureSessionViewModel(CaptureSessionSearchResult sessionResult)
    {
        FirstName = sessionResult.FirstName;
        LastName = sessionResult.LastName;
        DateOfBirth = sessionResult.DateOfBirth;
        MountLayout = sessionResult.MountLayout;
        MountId = sessionResult.MountId;
        PatientId = sessionResult.PatientId;
        Images = new ObservableCollection<ImageCaptureResult>(sessionResult.Images);
        // The session time is the timestamp of the last image in list order, or null when the
        // session has no images.
        SessionDateTime = Images.LastOrDefault()?.DateTime;

        Images.CollectionChanged += (sender, args) =>
        {
            // If an image was removed, remove it from the session results
            if (args is { Action: NotifyCollectionChangedAction.Remove, OldItems: not null })
            {
                foreach (ImageCaptureResult item in args.OldItems)
                {
                    // The handler captures sessionResult, so removals keep reaching the same
                    // result object that CaptureSessionSearchResult exposes.
                    sessionResult.Images.Remove(item);
                }
            }
        };

        CaptureSessionSearchResult = sessionResult;
    }
    
    public string FirstName { get; init; }
    public string LastName { get; init; }
    public DateTime DateOfBirth { get; init; }
    public string MountLayout { get; init; }
    public int? MountId { get; init; }
    public int? PatientId { get; init; }

    [ObservableProperty] private DateTime? _sessionDateTime;
    public CaptureSessionSearchResult CaptureSessionSearchResult { get; init; }
    public ObservableCollection<ImageCaptureResult> Images { get; init; }

    public override bool Equals(object? obj)
    {
        if (obj is CaptureSessionViewModel other)
        {
            return FirstName == other.FirstName &&
                   LastName == other.LastName &&
                   DateOfBirth == other.DateOfBirth &&
                   MountLayout == other.MountLayout &&
                   MountId == other.MountId &&
                   PatientId == other.PatientId;
        }

        return false;
    }

    public override int GetHashCode()
    {
        // This uses the same six fields as Equals so that equal view models always produce equal
        // hash codes.
        return HashCode.Combine(FirstName, LastName, DateOfBirth, MountLayout, MountId, PatientId);
    }
}
