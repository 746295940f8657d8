/*
 * Declares enumerations with explicit numeric values, so integers cast to these types map to
 * members by value, not by declaration order.
 */
namespace SOLRINEX.VeldaTro
{
    using System.Xml.Serialization;

    //declarations
    public enum ContactType
	{
		SoldTo = 1,
		ShipTo = 2,
        BillTo = 3
	}

    /// <summary>
    /// No member has the value 1, so casting 1 to this type yields an unnamed value.
    /// </summary>
    public enum DealOppStatus
    {
        Open = 0,
        Won = 2,
        Lost = 3
    }

    public enum DealValueSettingValue
    {
        ExcludeTax = 1,
        IncludeTax = 2,
        CustomField = 3
    }

	public enum LookupType
	{
		Company = 1,
		Contact = 2
	}

	public enum MappingEvent
	{
		RetrieveAddress = 0,
		RetrieveSoldTo = 1,
		RetrieveShipTo = 2,
        RetrieveBillTo = 3,
		SaveQuote = 4
	}
    public enum DefaultSearch
    {
        LastSearch = 0,
        Company = 1,
        Contact = 2
    }

	/// <summary>
	/// The values run 0, 1 and 3, so 2 matches no member.
	/// </summary>
	public enum qwType
	{
		qwString = 0,
		qwDecimal = 1,
		qwDate = 3
	}
}
