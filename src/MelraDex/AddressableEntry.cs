/*
 * Pairs a MagicAsset reference with the name of its asset group; a plain value type that only
 * stores the two values given.
 */
using UnityEngine;
using Magic.Helpers;
using UnityEngine.AddressableAssets;
using Magic.Packages.MelraDex.Runtime.Loading;

namespace Magic.Packages.MelraDex.Runtime
{
	public struct AddressableEntry
	{
		public MagicAsset assetReference;
		public string assetGroupName;
		public AddressableEntry(MagicAsset assetReference, string assetGroupName)
		{
			this.assetReference = assetReference;
			this.assetGroupName = assetGroupName;
		}
	}
}
