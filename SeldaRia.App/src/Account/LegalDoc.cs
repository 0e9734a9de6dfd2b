namespace SeldaRia.App.Account;

/// <summary>The documents Account → Legal opens, in the order they're listed.</summary>
public enum LegalDoc { Terms, Privacy, AcceptableUse, Copyright }
