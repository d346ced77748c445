// Resultado de uma inspecao do doutor e se o buff foi dado.
public readonly record struct DoctorOutcome(DoctorResult Result, bool BuffGranted);
