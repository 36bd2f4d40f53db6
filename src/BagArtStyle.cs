/*
 * One enum holding the two bag drawing choices.
 */
namespace HotbarMod
{
	public enum BagArtStyle
	{
		/// <summary>
		/// Value 0, so unset fields default to this style.
		/// </summary>
		Realistic,
		Simple
	}
}
