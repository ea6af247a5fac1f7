/*
 * Holds an RSA public key in the .NET RSAKeyValue XML form. The text is identical to
 * MotherProductKeys.LicenseXml, so editing one alone leaves two different license keys.
 */
namespace HouseholdLedger
{
    public static class LicensePublicKey
    {
        public const string Xml = "<RSAKeyValue><Modulus>3fuXDUx0dTmvlbpI6YshSlGwHkTZUVHA7nbcJi+vwkMgc0vM6BURZl24G8YlqBp6fPg6FAEKoahK63mhRrukuGqFARt/glB2DeL9EIRuWWJ5GxbODlyC2rgPLKZ5sFFunmZ/Y5zVwkqlc6rpxnCpj06BsAWKB2BUQ7As68d4RIvyaBn1a4GhmIsHDcADkcwvlh1cm84u/4TAlBXIm4PCZnlxr6AJN3fD56s+zhUBIIrOPK81mqMaaFp2tAZM2AE2orYI1c9Cm7pQ6X50jiQK5R7vY02zYLzq0vWAEd82Yo7POmxDy/3vScDhV9nEi0PgP2bJLWZw7jli6hrl5A+X4vOdZxI1qNz3vlf+b++CRI4otqsUSjODpAyafmm8uXsGbZWW8tshxKk3wua/RMrVwx9Pb1hG9XXE23KRqzTEwoeO3xua7yCE+08iSyw9HO3EEUXCf+fnjI2loY8mkCkzyz9UsXomymdaCvA4Ie0Y/qevkISd4/U5kJZdtiD7JrRd</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
