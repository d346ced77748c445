using Godot;
using Godot.Collections;

using System;

/// <summary>
/// Область приёма для перетаскивания. Проверку и обработку задают
/// извне через Accepts и Dropped.
/// </summary>
public partial class DropArea : Control
{
	public Func<Dictionary, bool> Accepts { get; set; }
	public Action<Dictionary> Dropped { get; set; }

	public override bool _CanDropData(Vector2 atPosition, Variant data)
	{
		// Only dictionary payloads are offered to Accepts; with no Accepts set, every drop is
		// refused.
		return data.VariantType == Variant.Type.Dictionary
			&& (Accepts?.Invoke(data.AsGodotDictionary()) ?? false);
	}

	public override void _DropData(Vector2 atPosition, Variant data)
	{
		// Runs only after _CanDropData accepted, so the payload is a dictionary here.
		Dropped?.Invoke(data.AsGodotDictionary());
	}
}
