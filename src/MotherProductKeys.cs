/*
 * Collects two RSA public keys and a default feed location as compile-time constants, which C#
 * copies into every assembly that reads them.
 */
namespace HouseholdLedger
{
    public static class MotherProductKeys
    {
        /// <summary>
        /// Same text as LicensePublicKey.Xml, so both must change together to remain one key.
        /// </summary>
        public const string LicenseXml = "<RSAKeyValue><Modulus>3fuXDUx0dTmvlbpI6YshSlGwHkTZUVHA7nbcJi+vwkMgc0vM6BURZl24G8YlqBp6fPg6FAEKoahK63mhRrukuGqFARt/glB2DeL9EIRuWWJ5GxbODlyC2rgPLKZ5sFFunmZ/Y5zVwkqlc6rpxnCpj06BsAWKB2BUQ7As68d4RIvyaBn1a4GhmIsHDcADkcwvlh1cm84u/4TAlBXIm4PCZnlxr6AJN3fD56s+zhUBIIrOPK81mqMaaFp2tAZM2AE2orYI1c9Cm7pQ6X50jiQK5R7vY02zYLzq0vWAEd82Yo7POmxDy/3vScDhV9nEi0PgP2bJLWZw7jli6hrl5A+X4vOdZxI1qNz3vlf+b++CRI4otqsUSjODpAyafmm8uXsGbZWW8tshxKk3wua/RMrVwx9Pb1hG9XXE23KRqzTEwoeO3xua7yCE+08iSyw9HO3EEUXCf+fnjI2loY8mkCkzyz9UsXomymdaCvA4Ie0Y/qevkISd4/U5kJZdtiD7JrRd</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// Base64 text, not RSAKeyValue XML, so it cannot be passed to FromXmlString.
        /// </summary>
        public const string LicenseSpki = "MIIBojANBgkqhkiG9w0BAQEFAAOCXS0EFJYYdpCLVOPN3jaICEx7sTaigulR0IkbXrPoJuBEITWX5xlcLb+qnbVhe3jP5ZUPQk94K3InbFa4kVi1YPMCxtpS58zaQidroMfAFBt/iiV9SvM1GYKeNMN4FffDFsyX5xgQQXQ0xIGfshG/X5gJmfioc3kgolEsr05VnVGXB7GYP2Ue02d6QOcryYf8m8MieKcBGlHLgxtffg6fn49f/3BQqKCHz8LYTesgw2HAD3wP36d+csXEEXoNRE59ujIsvZm3kGQC1WQ2gmJP5u3Ib7uU7P18crUJ4O4nF12hIPch9gLLBw15Hh5EUrgFa/2sJzDlE8fPd6RoH8mJODTe1lmr6xmu8A+V2zXpYkR1gXp5kkr+b++XAP0mlbpUNbNOlCswizg4tGeBbFFS2xqrqTf4hsg/ETlNzn9Nf8kK1TOA69AJycSJkcmA3ydd1iBP+96nKmm6DY7KPWFTd+ybwO5zmG5poKshui8WhUpeusfuFjY6Tt9A/taqlWGu1/O0fNGubeR5BkJtAfURCVM=";
        /// <summary>
        /// Uses a modulus different from LicenseXml. UpdateProgram hands it to both
        /// UpdateTransaction.Execute and StartRestored, so replacing it affects applying updates
        /// and reopening the restored program alike.
        /// </summary>
        public const string UpdateXml = "<RSAKeyValue><Modulus>88Tkb1t/8/LUohpE5Y+EmvHVvistX4w59t4i9F+tDbVf6ol37GHsm2u9nEX4+p1Tkk/tnvU0N3NNBebVbRmg7AtJW185Q9vstAsEStz7o/El1iAGd0P9sEN53PqH8ewaKMxahbaJGNwethqSvYyLuLWgN2VrJ3ovsVJDLnFyBXsZ/HkhNcJgqyUh16UFNvbT+VTthT+AsYtlmt18nyMDOIkmQpKOpI6u2EBbKNT+50MQffzsLRUnGNk97LA1yChN17dtFXU/kV9W+yK3BWgCfMKEtLR81jwx7zrAa2hWc0Zn87yngkTojoxvBswJvz2vOg6aDysJry4vYGCnma5jegm6qKHR5blUNh4jLnuR2qn45t1JWfzX0JVd+/ePtMeGF19HXuMZbUDgQozlj6xUMpIc7PSUbHIh5O5i6K/hVFw4TugWf8oQuuecAna9OUUQ3JMlaLvniLPAVo4G3dSRRKzGwQ/egQAbPoDvinp5npL2I2RfDv0y6XjUFBbBj1mp</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// An HTTPS address ending in a JSON file, under a path that names this product and
        /// edition.
        /// </summary>
        public const string DefaultFeed = "https://updates.example/software-updates/household-ledger/serial-free/latest.json";
    }
}
