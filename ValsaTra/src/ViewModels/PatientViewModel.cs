/*
 * Holds patient and mount fields as observable properties; attributed ones report validation
 * errors as they change, and Validate checks them all together.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace ValsaTra.ViewModels;

public partial class PatientViewModel : ObservableValidator
{
    [ObservableProperty, NotifyDataErrorInfo]
    [Required, MaxLength(100)]
    private string? _firstName;

    [ObservableProperty, NotifyDataErrorInfo]
    [Required, MaxLength(100)]
    private string? _lastName;

    [ObservableProperty, NotifyDataErrorInfo]
    [Required]
    private DateTime? _dateOfBirth;

    [ObservableProperty]
    private int? _patientId;

    [ObservableProperty]
    private int? _mountId;

    [ObservableProperty, NotifyDataErrorInfo]
    [Required]
    private string? _mountLayout;

    /// <summary>
    /// Also flags required fields the user never touched.
    /// </summary>
    public void Validate() => ValidateAllProperties();
}
