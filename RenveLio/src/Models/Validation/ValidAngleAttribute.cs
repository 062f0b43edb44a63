/*
 * Validation attribute that accepts only integer angles that are multiples of 90, up to 270;
 * anything else, including null, fails.
 */
using System.ComponentModel.DataAnnotations;

namespace RenveLio.Models.Validation;

public class ValidAngleAttribute : ValidationAttribute
{
  protected override ValidationResult IsValid(object? value, ValidationContext validationContext)
  {
    if (value is not int intValue)
    {
      return new ValidationResult("The angle must be at 90 degree angles.");
    }
    
    // Examples: 0, 90, 180 and 270 pass; 45 fails the modulo test and 360 fails the upper bound.
    if (intValue % 90 == 0 && intValue <= 270)
    {
      return ValidationResult.Success!;
    }
    
    return new ValidationResult("The angle must be at 90 degree angles.");
  }
}
