namespace ParentalControl.Core.Setup;

/// <summary>Tranche d'âge choisie dans l'assistant.</summary>
public enum AgeGroup
{
    Under8,
    From8To11,
    From12To14,
    From15,
}
