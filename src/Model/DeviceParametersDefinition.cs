/*
 * Describes a device parameter or group of them as a tree, where searches and enumeration visit
 * this node before its members, depth first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BulletTime.Model
{
	public class DeviceParametersDefinition
	{
		public int Id { get; set; }
		public string Name { get; set; }
		public DeviceParameterType Type { get; set; }
		public Type ValueType { get; set; }
		public int Flags { get; set; }
		public List<DeviceParametersDefinition> Members { get; } = new List<DeviceParametersDefinition>();

		public bool IsHard => Flags.HasFlag(DeviceParameterAttributeFlags.Hard);

		/// <summary>
		/// Finds this definition or a member below it with the identifier, depth first
		/// </summary>
		public DeviceParametersDefinition FindById(int id)
		{
			return Find(x => x.Id == id);
		}

		/// <summary>
		/// Finds this definition or a member below it of the type, depth first
		/// </summary>
		public DeviceParametersDefinition FindByType(DeviceParameterType type)
		{
			return Find(x => x.Type == type);
		}

		private DeviceParametersDefinition Find(Func<DeviceParametersDefinition, bool> predicate)
		{
			if (predicate(this))
			{
				return this;
			}

			// Select is lazy, so FirstOrDefault stops at the first member subtree holding a match;
			// with duplicates the earliest in pre-order wins.
			return Members.Select(x => x.Find(predicate)).FirstOrDefault(x => x != null);
		}

		public void EnumerateRecursive(List<DeviceParametersDefinition> collection)
		{
			// Appends in pre-order: this node, then each member's whole subtree.
			collection.Add(this);
			foreach (var member in Members)
			{
				member.EnumerateRecursive(collection);
			}
		}

		public override bool Equals(object obj)
		{
			return obj is DeviceParametersDefinition other
				&& Id == other.Id
				&& Type == other.Type
				&& ValueType == other.ValueType
				&& Flags == other.Flags
				&& Members.SequenceEqual(other.Members);
		}

		public override int GetHashCode()
		{
			// Uses only fields Equals compares, folding each member's hash in order, so equal
			// trees hash alike; Name plays no part in either.
			return Members.Aggregate(Id * 397 ^ (int) Type ^ Flags * 31, (hash, x) => hash * 397 ^ x.GetHashCode());
		}
	}
}
