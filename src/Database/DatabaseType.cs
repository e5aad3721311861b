namespace StudioPlugin.TranslationProvider.Database
{
	/// <summary>
	/// What a dialog sets up: a translation memory or a termbase.
	/// </summary>
	public enum DatabaseType { TM, TB }
}
