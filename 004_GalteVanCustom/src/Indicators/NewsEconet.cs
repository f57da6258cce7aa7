namespace GalteVan.Custom.Indicators;

public enum HorizontalAlignment
{
	Left,
	Center,
	Right
}

public enum VerticalAlignment
{
	Top,
	Center,
	Bottom
}

public enum NewsEconAlertImpact
{
	Disabled,
	High_Only,
	High_Medium,
	All
}

public enum NewsEconEventImpact
{
	/// <summary>
	/// Numbering starts at 1, unlike NewsEconAlertImpact where Disabled is zero.
	/// </summary>
	High_Only = 1,
	High_Medium,
	All
}

public enum NewsEconNewsPeriod
{
	/// <summary>
	/// Starts at 1, so the default value zero is not a named period.
	/// </summary>
	Today = 1,
	Next_24_Hours,
	All_Week
}
