using System;
using Godot;

/// <summary>Anzeige der Klassenwahl.</summary>
public static class ClassChoiceUi
{
    /// <summary>Kann jetzt ein Abzweig gewaehlt werden?</summary>
    public static bool CanChoose
    {
        // Choosing is allowed only while no branch is set; TooLow is the complement below
        // MinLevel, so at most one of the two is true.
        get { return String.IsNullOrEmpty(GameSession.ClassBranch) && GameSession.Stats.Level >= ClassBranches.MinLevel; }
    }

    /// <summary>Noch zu niedrige Stufe (ein Abzweig ist schon gewaehlt, dann keine Hinweis-Zeile).</summary>
    public static bool TooLow
    {
        get { return String.IsNullOrEmpty(GameSession.ClassBranch) && GameSession.Stats.Level < ClassBranches.MinLevel; }
    }

    public static string FullName(ClassBranchDto branch)
    {
        return TKeys.Tr(GameData.GetClass(branch.BaseClass).NameKey) + ": " + TKeys.Tr(branch.NameKey);
    }

    /// <summary>Voller Name der gewaehlten Klasse mit Abzweig, leer wenn noch keiner.</summary>
    public static string CurrentName
    {
        get
        {
            ClassBranchDto branch = ClassBranches.Get(GameSession.ClassBranch);
            return branch == null ? String.Empty : FullName(branch);
        }
    }

    public static string ErrorText(string code)
    {
        switch (code)
        {
            case "class_low_level": return TKeys.Tr("CLASS_ERR_LEVEL");
            case "class_already": return TKeys.Tr("CLASS_ERR_ALREADY");
            case "too_far": return TKeys.Tr("SHOP_TOO_FAR");
            // Every unlisted code, including null, shows the generic class error.
            default: return TKeys.Tr("CLASS_ERR_OTHER");
        }
    }
}
