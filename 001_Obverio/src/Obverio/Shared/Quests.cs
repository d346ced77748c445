namespace Obverio.Shared;

/// Stan zadania.
public enum QuestStatus { Locked, Available, Active, Ready, Done }

/// Rodzaj zadania.
public enum QuestType { Kill, Collect, Deliver, Explore }
