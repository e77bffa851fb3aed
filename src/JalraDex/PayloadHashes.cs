/*
 * Holds two fixed 64-character hexadecimal strings as compile-time constants.
 */
namespace JalraDex {
	internal static class PayloadHashes {
		public const string Agent = "2f27b3ec6365d4164e3dd840402a37995870f38684831e9e064f4ad9882f9482";
		public const string Config = "b2446191296ce1c0f0585fe63002019d8a782562de3481760791dbedb07b3886";
	}
}
