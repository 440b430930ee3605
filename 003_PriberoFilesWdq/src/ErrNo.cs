namespace Pribero.Files.Wdq {
	/// <summary>
	/// Return codes of the native library, which are errno numbers; SUCCESS is 0.
	/// </summary>
	internal static class ErrNo {
		public const int SUCCESS					= 0;
	}

}
