/*
 * Keeps an RSA public key, with modulus and exponent only, in the XML key-value text form that
 * .NET RSA classes can load.
 */
namespace JalraDex {
	internal static class ReleasePublicKey {
		/// <summary>
		/// Holds no private parameters, so this key alone cannot produce signatures.
		/// </summary>
		internal const string Xml = "<RSAKeyValue><Modulus>tcDNP1sOJbj/IsL1d6SjVw+FCYo7qtqoIuQO54lUwBYfGNtKdX8B6q2TIYAUluIfXQNiIeWycCbtxHH+30v1Y5rFOc8LWAvpdJdZITHKoO1UG7seVYRm3z/tX2H4Y5wHiOHjDgcCxlajj5+8pRuD0ofTpqeJyoftQb+7pgD70JaW5OIE6mh/b2QlDNWP5fe4vocBkLKIDekxwwOVOPkXWgEAcFj4WuTInLw8nDDnQPkvGBSsA/Z5vzFOWUvH6FrRan0HTpBCl1D0evQ5urCzjXT74MFAErhyDxifTjiZxKT5VVnSKJiLSAj56M9XZV0GruLogCM1ErPHTQEcvugwJPrPIhVuKqbXl4U/jgzK/k4PfvAIXKonrGxHNBN9NCzxHfEVvyPZ5vVplMcf4sIXXi+qPx6CnhMGwuURuRfD96LvjpsulCm0CoT1XvBTrVCA0OgeGc7d8qhDWev5LGaiFWI8PfwfBRxRaKwFz+Ez1jUrTatKj0wbYyiP1u76I30R</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
	}
}
