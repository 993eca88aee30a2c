/*
 * Holds the card fields returned as JSON by /read-eid. Every property is a nullable string, with
 * the birth date as text and the photo as base64.
 */
namespace TorbeLio.EidHelper.Models;

public class EidReadResult
{
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? FullName { get; set; }
    public string? Gender { get; set; }
    public string? Salutation { get; set; }
    public string? NationalNumber { get; set; }
    public string? DateOfBirth { get; set; }
    public string? Nationality { get; set; }
    public string? Country { get; set; }
    public string? AddressStreet { get; set; }
    public string? HouseNumber { get; set; }
    public string? ZipCode { get; set; }
    public string? Municipality { get; set; }
    public string? CardNumber { get; set; }
    public string? PictureBase64 { get; set; }
}
