/*
 * Chooses whether a date filter matches before, after or on a date.
 */
namespace RenveLio.Models.Enums;

public enum DateFilterType
{
    Before,
    After,
    On
}
