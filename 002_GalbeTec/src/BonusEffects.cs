/*
 * Holds timed bonuses keyed by Id, counts their remaining seconds down on each update and drops
 * expired ones. Changed fires after any add, clear or actual removal, so listeners can refresh.
 */
using System;
using System.Collections.Generic;
using Godot;

/// <summary>Ein zeitweiliger Vorteil mit Name, Symbol und Restdauer.</summary>
public sealed class BonusEffect
{
	public string Id { get; }
	public string NameKey { get; }
	public string IconPath { get; }
	public Color Color { get; }
	public float Remaining { get; set; }
	public float Value { get; }
	public string Detail { get; init; } = string.Empty;
	public BonusEffect(string id, string nameKey, string iconPath, Color color, float seconds, float value = 0)
	{
		Id = id; NameKey = nameKey; IconPath = iconPath; Color = color; Remaining = seconds; Value = value;
	}
}

public sealed class ActiveBonuses
{
	readonly List<BonusEffect> _items = [];
	public IReadOnlyList<BonusEffect> Items => _items;
	public event Action Changed;

	public void Add(BonusEffect bonus)
	{
		// Only one bonus exists per Id, so a re-applied bonus replaces the old one together with
		// its timer.
		_items.RemoveAll(item => item.Id == bonus.Id);
		_items.Add(bonus);
		Changed?.Invoke();
	}

	public BonusEffect Find(string id) => _items.Find(item => item.Id == id);
	public void RemoveWhere(Predicate<BonusEffect> match)
	{
		if (_items.RemoveAll(match) > 0) Changed?.Invoke();
	}
	public void Clear()
	{
		_items.Clear();
		Changed?.Invoke();
	}

	public void Update(float delta)
	{
		bool changed = false;
		// Walking backwards lets RemoveAt run without skipping entries. Changed fires at most once
		// per update, and only if something expired.
		for (int i = _items.Count - 1; i >= 0; i--)
		{
			_items[i].Remaining -= delta;
			if (_items[i].Remaining <= 0)
			{
				_items.RemoveAt(i);
				changed = true;
			}
		}
		if (changed) Changed?.Invoke();
	}
}
