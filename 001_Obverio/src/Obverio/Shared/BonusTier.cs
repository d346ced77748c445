/*
 * Three bonus tiers, Low, Mid and High, numbered 0 to 2.
 */
namespace Obverio.Shared;

public enum BonusTier { Low, Mid, High }
