namespace BriveTia;

/// <summary>Nachrichtenarten auf der Verbindung; die Werte sind fest (1.. in dieser Reihenfolge).</summary>
internal enum Art : byte
{
    Hallo = 1, Schluessel, Anmeldung, Antwort, Einstellung, Bild, Video, Videobereit, VideoKey, Maus, Taste,
    Zwischenablage, Chat, Ping, Pong, Zustand, OrdnerAnfrage, OrdnerAntwort, DateiHolen, DateiAnfang, DateiTeil,
    DateiEnde, DateiAbbruch, Ton, TonStatus, App, Fenster, Trennen
}
