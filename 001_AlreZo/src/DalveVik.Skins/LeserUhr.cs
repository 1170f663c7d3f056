/*
 * Turns each loop observation (LeserLage) plus the previous state (LeserStand) into one decision
 * (LeserSchritt): an action name, an optional reason, whether a held sample must be released, and
 * the updated state. Schritt checks its cases in a fixed order: route and epoch, idle poll, error,
 * new stream, type change, end of stream, tick, pause, then sample timing against a pending seek
 * target. Helpers normalize GUID text, name decoders and subtypes, and pack 100-ns positions into
 * 24-byte blocks that PositionLesen reads back.
 */
using System;

namespace DalveVik.Skins
{
    /// <summary>
    /// Die Zeitkette des Leserloops: Weg, Vorwaertssuche, Stempel samt
    /// Blockform und Schritt.
    /// </summary>
    public static class LeserUhr
    {
        // Ereignisflags des Quellenlesers.
        private const uint ERROR = 1, ENDOFSTREAM = 2, NEWSTREAM = 4;
        private const uint NATIVEMEDIATYPECHANGED = 16, CURRENTMEDIATYPECHANGED = 32;
        private const uint STREAMTICK = 256;

        private const string DecoderKategorie = "d6c02d4b-6833-45b4-971a-05a4b04bab91";
        private const string MicrosoftHybridClsid = "62CE7E72-4C71-4D20-B15D-452831A87D9D";

        /// <summary>
        /// 24-Byte-Block: Typwort 20 am Anfang, der 64-Bit-Wert ab Byte 8.
        /// </summary>
        public static byte[] Position(long hundertNs)
        {
            // Example: 10_000_000 (one second) gives 0x989680, stored little-endian as 0x80, 0x96,
            // 0x98 in bytes 8 to 10. All other bytes stay zero except byte 0.
            byte[] block = new byte[24];
            block[0] = 20;
            // The unchecked cast keeps negative values as their raw bits, so -1 fills bytes 8 to
            // 15 with 0xFF and reads back as -1.
            ulong wert = unchecked((ulong)hundertNs);
            for (int i = 0; i < 8; i++) block[8 + i] = (byte)(wert >> (8 * i));
            return block;
        }

        /// <summary>
        /// Liest den Wert eines Positionsblocks; nur Typwort 20 oder 21 zaehlt,
        /// sonst 0.
        /// </summary>
        public static long PositionLesen(byte[] block, out int vt)
        {
            // Blocks shorter than 16 bytes, or null, report vt -1. A result of 0 is therefore only
            // meaningful when vt is 20 or 21.
            vt = block != null && block.Length >= 16 ? block[0] : -1;
            if (vt != 20 && vt != 21) return 0L;
            ulong wert = 0;
            for (int i = 0; i < 8; i++) wert |= (ulong)block[8 + i] << (8 * i);
            return unchecked((long)wert);
        }

        /// <summary>
        /// Entscheidet, ob der Weg zu <paramref name="ziel"/> ("engine" oder
        /// "reader") gehen darf, solange ein anderer Weg belegt ist.
        /// </summary>
        public static string Weg(int epoche, string ziel, string belegt, bool belegtFreigegeben)
        {
            if (epoche < 1) return "verweigert-epoche";
            if (ziel != "engine" && ziel != "reader") return "verweigert-ziel";
            // A route is free when nothing holds it or the same target already holds it. Example:
            // Weg(3, "reader", "engine", false) gives verweigert-belegt, while the same call with
            // true gives reader.
            if (string.IsNullOrEmpty(belegt) || belegt == "keiner") return ziel;
            if (belegt == ziel) return ziel;
            if (!belegtFreigegeben) return "verweigert-belegt";
            return ziel;
        }

        /// <summary>
        /// Die Zeitkette des Loops. Entscheidung und Ausfuehrung sind
        /// getrennt: hier steht, was der Leser als Naechstes tun soll; der
        /// Loop fuehrt es aus.
        /// </summary>
        public static LeserSchritt Schritt(LeserStand stand, LeserLage lage)
        {
            LeserStand neu = stand;
            LeserSchritt schritt = new LeserSchritt();
            schritt.Gpu = "nein";
            schritt.Stand = neu;
            bool sampleGehalten = lage.SampleDa;
            // A step from an old epoch or a non-reader route does nothing except hand back any
            // held sample.
            if (stand.Weg != "reader" || stand.Epoche != lage.Epoche)
            {
                schritt.Aktion = "verweigert";
                schritt.SampleFreigeben = sampleGehalten;
                schritt.Stand = neu;
                return schritt;
            }
            // The decoder text is refreshed when it is still unknown, or whenever the pipeline is
            // empty.
            if (lage.DecoderGelesen && (string.IsNullOrEmpty(stand.Decoder) || stand.Decoder == "nicht-gelesen" || lage.PipelineLeer))
            {
                neu.Decoder = DecoderText(lage);
                neu.Clsid = string.IsNullOrEmpty(lage.Clsid) ? "" : FormD(lage.Clsid);
            }
            // Idle poll: no read result, no error, no flags and no sample. Here the step picks the
            // next request instead of handling a frame.
            if (!lage.Gelesen && lage.Hr >= 0 && lage.Flags == 0 && !lage.SampleDa)
            {
                // The seek target is copied into the state so that later samples can be judged
                // against it. ZielUnter marks a restart.
                if (lage.SeekAuftrag)
                {
                    neu.SuchenOffen = true;
                    neu.ZielDa = lage.ZielDa;
                    neu.Ziel100ns = lage.Ziel100ns;
                    neu.ZielUnter = lage.ZielUnter;
                    schritt.Aktion = "suchen";
                    schritt.Grund = lage.ZielUnter ? "neustart" : "vorwaerts";
                    schritt.Stand = neu;
                    return schritt;
                }
                // The type is not taken over while a seek is open, which keeps a pre-seek type
                // from settling the state.
                if (lage.SubtypDa && !stand.SuchenOffen) TypUebernehmen(ref neu, lage);
                if (stand.SuchenOffen && !lage.SuchenErledigt)
                {
                    schritt.Aktion = "halten";
                    schritt.Grund = "warten-auf-seek";
                }
                else
                {
                    // The order sets priority. Reading the decoder comes first, then the type,
                    // then audio selection, then pause, then a normal read.
                    if ((string.IsNullOrEmpty(neu.Decoder) || neu.Decoder == "nicht-gelesen") && lage.PipelineLeer)
                    {
                        schritt.Aktion = "decoder-lesen";
                    }
                    else if (!neu.SubtypDa || neu.SubtypVeraltet) schritt.Aktion = "typ-lesen";
                    else if (lage.AudioStrom && lage.TonStumm && !lage.AudioAbgewaehlt && !stand.AudioWunschGesetzt)
                    {
                        // Die Wunsch-Flagge macht den Versuch einmalig.
                        neu.AudioWunschGesetzt = true;
                        schritt.Aktion = "audio-abwaehlen";
                    }
                    else if (!lage.TonStumm && lage.AudioAbgewaehlt)
                    {
                        schritt.Aktion = "audio-anwaehlen"; schritt.Grund = "hoerbar=nein";
                    }
                    else if (lage.Pause) schritt.Aktion = "halten";
                    else schritt.Aktion = "lesen";
                }
                schritt.SampleFreigeben = false;
                schritt.Stand = neu;
                return schritt;
            }
            // Errors are checked before any flag handling, so an ERROR flag wins over NEWSTREAM or
            // ENDOFSTREAM in the same result.
            if (lage.Hr < 0 || (lage.Flags & ERROR) != 0)
            {
                schritt.Aktion = "lesen-fehler";
                schritt.SampleFreigeben = sampleGehalten;
                schritt.Stand = neu;
                return schritt;
            }
            bool neueTypen = (lage.Flags & (NATIVEMEDIATYPECHANGED | CURRENTMEDIATYPECHANGED)) != 0;
            if ((lage.Flags & NEWSTREAM) != 0)
            {
                // Frischer Strom: weder Typ noch Stride tragen.
                neu.SubtypVeraltet = true;
                neu.StrideVeraltet = true;
                schritt.Aktion = "stroeme-neu";
                schritt.SampleFreigeben = sampleGehalten;
                schritt.Stand = neu;
                return schritt;
            }
            // A changed type marks both subtype and stride as stale. If the new subtype came
            // along, it is taken over at once, but stride only if StrideDa.
            if (neueTypen)
            {
                neu.SubtypVeraltet = true;
                neu.StrideVeraltet = true;
                if (lage.SubtypDa) TypUebernehmen(ref neu, lage);
            }
            // End of stream comes before the type check below. When looping, the seek stays open
            // so the next sample is treated as a finished seek.
            if ((lage.Flags & ENDOFSTREAM) != 0)
            {
                if (lage.Schleife)
                {
                    neu.SuchenOffen = true;
                    schritt.Aktion = "suchen-anfang";
                }
                else schritt.Aktion = "datei-ende";
                schritt.SampleFreigeben = sampleGehalten;
                schritt.Stand = neu;
                return schritt;
            }
            // This is reached only when the type changed and could not be taken over, so the type
            // is read again before any frame is used.
            if (neueTypen && (!neu.SubtypDa || neu.SubtypVeraltet))
            {
                schritt.Aktion = "typ-lesen"; schritt.Grund = "identitaet-gehalten";
                schritt.SampleFreigeben = sampleGehalten;
                schritt.Stand = neu;
                return schritt;
            }
            // A tick without a sample moves the clock only when no seek is open, playback is not
            // paused and a time exists.
            if ((lage.Flags & STREAMTICK) != 0 && !lage.SampleDa)
            {
                if (stand.SuchenOffen)
                {
                    schritt.Aktion = "ticken";
                    schritt.Grund = "suchen-offen";
                    schritt.SampleFreigeben = false;
                    schritt.Stand = neu;
                    return schritt;
                }
                if (!lage.Pause && lage.ZeitDa) { neu.Uhr100ns = lage.Zeit100ns; neu.UhrDa = true; }
                schritt.Aktion = "ticken";
                schritt.SampleFreigeben = false;
                schritt.Stand = neu;
                return schritt;
            }
            // While paused, a delivered sample is dropped and released rather than shown.
            if (lage.Pause && lage.SampleDa)
            {
                schritt.Aktion = "verwerfen";
                schritt.SampleFreigeben = true;
                schritt.Stand = neu;
                return schritt;
            }
            if (lage.SampleDa)
            {
                neu.LaufzeitSample = true;
                bool suchFertig = stand.SuchenOffen && lage.SuchenErledigt;
                if (suchFertig && stand.ZielDa)
                {
                    // For a forward seek, the stamp must reach the target. For a restart
                    // (ZielUnter), it must lie below the target. Example: forward target
                    // 50_000_000 with a stamp of 49_600_000 gives vor-ziel and stempel-vor-ziel,
                    // and the seek stays open. A later stamp of 50_000_000 lands.
                    bool vorZiel = lage.ZeitDa
                        && (stand.ZielUnter ? lage.Zeit100ns < stand.Ziel100ns
                                            : lage.Zeit100ns >= stand.Ziel100ns);
                    // Ohne Stempel kann das Ziel nicht beurteilt werden; der
                    // Suchvertrag bleibt offen.
                    if (!vorZiel)
                    {
                        schritt.Aktion = "vor-ziel";
                        schritt.Grund = !lage.ZeitDa ? "stempel-nicht-gelesen"
                                        : (stand.ZielUnter ? "stempel-bleibt" : "stempel-vor-ziel");
                        schritt.SampleFreigeben = true;
                        schritt.Stand = neu;
                        return schritt;
                    }
                    // Landing clears the whole seek contract and sets the clock to the landed
                    // stamp.
                    neu.SuchenOffen = false;
                    neu.ZielDa = false;
                    neu.ZielUnter = false;
                    neu.Uhr100ns = lage.Zeit100ns;
                    neu.UhrDa = true;
                    schritt.Aktion = "rahmen";
                    schritt.Grund = stand.ZielUnter ? "neustart" : "ziel-erreicht";
                    schritt.ZielGelandet = true;
                    schritt.Neustart = stand.ZielUnter;
                    schritt.SampleFreigeben = true;
                    schritt.Stand = neu;
                    return schritt;
                }
                // A stamp older than the clock, outside a finished seek, is still shown, but the
                // clock keeps its value. Example: clock 40_000_000 and stamp 39_000_000 give
                // zeit-rueckwaerts and the clock stays at 40_000_000.
                if (lage.ZeitDa && stand.UhrDa && lage.Zeit100ns < stand.Uhr100ns && !suchFertig)
                {
                    schritt.Aktion = "rahmen";
                    schritt.Grund = GrundMitPixel("zeit-rueckwaerts", lage);
                    schritt.SampleFreigeben = true;
                    schritt.Stand = neu;
                    return schritt;
                }
                // A finished seek without a target simply closes on the first sample.
                if (suchFertig) neu.SuchenOffen = false;
                if (lage.ZeitDa) { neu.Uhr100ns = lage.Zeit100ns; neu.UhrDa = true; }
                schritt.Aktion = "rahmen";
                schritt.Grund = GrundMitPixel(neueTypen ? "identitaet-gehalten" : null, lage);
                schritt.SampleFreigeben = true;
                schritt.Stand = neu;
                return schritt;
            }
            schritt.Aktion = "lesen";
            schritt.Grund = "kein-sample";
            schritt.SampleFreigeben = false;
            schritt.Stand = neu;
            return schritt;
        }

        /// <summary>
        /// Haengt "pixel=nicht-gelesen" an den Grund, wenn der Puffer nicht
        /// lesbar ist.
        /// </summary>
        private static string GrundMitPixel(string grund, LeserLage lage)
        {
            // Example: a null reason gives pixel=nicht-gelesen, and zeit-rueckwaerts becomes
            // zeit-rueckwaerts;pixel=nicht-gelesen.
            if (lage.Puffer == "dxgi" || lage.Puffer == "nicht-sperrbar")
            {
                return string.IsNullOrEmpty(grund)
                    ? "pixel=nicht-gelesen" : grund + ";pixel=nicht-gelesen";
            }
            return grund;
        }

        private static void TypUebernehmen(ref LeserStand neu, LeserLage lage)
        {
            neu.Subtyp = SubtypName(lage.Subtyp);
            neu.SubtypDa = true;
            neu.SubtypVeraltet = false;
            if (lage.StrideDa) { neu.Stride = lage.Stride; neu.StrideDa = true; neu.StrideVeraltet = false; }
        }

        private static string DecoderText(LeserLage lage)
        {
            // An empty CLSID yields nicht-gelesen, so the step keeps trying to read the decoder.
            // The checks run in order: category, hybrid CLSID constant, hardware list.
            if (string.IsNullOrEmpty(lage.Clsid)) return "nicht-gelesen";
            if (!GleichGuid(lage.Kategorie, DecoderKategorie)) return "keine-decoder-kategorie";
            if (GleichGuid(lage.Clsid, MicrosoftHybridClsid)) return "hybrid-unbekannt";
            if (lage.InHardwareListe) return "leser-hardware-mft";
            return "sonstige";
        }

        private static string SubtypName(string guid)
        {
            string d = FormD(guid);
            if (d == "3231564E-0000-0010-8000-00AA00389B71") return "NV12";
            if (d == "30313050-0000-0010-8000-00AA00389B71") return "P010";
            if (d == "32595559-0000-0010-8000-00AA00389B71") return "YUY2";
            if (d == "00000016-0000-0010-8000-00AA00389B71") return "RGB32";
            // Unknown subtypes keep their normalized GUID text as the name.
            return d;
        }

        // Unparsbarer Text bleibt wie er ist; sonst Form "D" in Grossbuchstaben.
        private static string FormD(string guid)
        {
            System.Guid v;
            // Unparsable or empty text is returned unchanged, so GleichGuid then compares the raw
            // strings. Any format Guid.TryParse accepts, such as a braced lowercase GUID, becomes
            // uppercase D form.
            if (string.IsNullOrEmpty(guid) || !System.Guid.TryParse(guid, out v)) return guid;
            return v.ToString("D").ToUpperInvariant();
        }

        private static bool GleichGuid(string a, string b)
        {
            return string.Equals(FormD(a), FormD(b), System.StringComparison.Ordinal);
        }
    }
}
