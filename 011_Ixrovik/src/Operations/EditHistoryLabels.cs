namespace Ixrovik.Operations;

public static class EditHistoryLabels
{
	public static string ForFieldEdit(string itemName, string fieldName)
	{
		// Name the item AND the field; degrade to the field alone when no item name is
		// supplied.
		return string.IsNullOrWhiteSpace(itemName) ? "Edit " + fieldName : "Edit " + itemName + "." + fieldName;
	}
}
