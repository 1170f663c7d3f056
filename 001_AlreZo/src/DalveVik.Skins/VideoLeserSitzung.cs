using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace DalveVik.Skins
{
	/// <summary>
	/// Der Leserweg (/video-weg=reader): Quellenleser von Media Foundation im Rueckrufbetrieb, Bilder als
	/// RGB32 im Speicher, gezeigt ueber die DXGI-Tafel (sonst GDI). Der Rueckruf stellt Pakete ins
	/// Videofenster; dort entscheidet LeserUhr.Schritt, was geschieht.
	/// </summary>
	public sealed class VideoLeserSitzung
	{
		const uint MsgPaket = 0x800A;       // im Leserweg traegt die Tempo-Nachricht die Pakete
		const uint MsgZaehler = 0x800C;
		const uint ErsterVideo = 0xFFFFFFFC, AlleStroeme = 0xFFFFFFFE, Medienquelle = 0xFFFFFFFF;
		static readonly Guid RueckrufSchluessel = new Guid("1e3dbeac-bb43-4c35-b507-cd644464c965");  // MF_SOURCE_READER_ASYNC_CALLBACK
		static readonly Guid Videoverarbeitung = new Guid("fb394f3d-ccf1-42ee-bbb3-f9b845d5681d");   // MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING
		static readonly Guid Haupttyp = new Guid("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
		static readonly Guid Untertyp = new Guid("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
		static readonly Guid Video = new Guid("73646976-0000-0010-8000-00aa00389b71");
		static readonly Guid Rgb32 = new Guid("00000016-0000-0010-8000-00aa00389b71");
		static readonly Guid H264 = new Guid("34363248-0000-0010-8000-00aa00389b71");
		static readonly Guid Schrittweite = new Guid("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");     // MF_MT_DEFAULT_STRIDE
		static readonly Guid Dauer = new Guid("6c990d33-bb8e-477a-8598-0d5d96fcd88a");            // MF_PD_DURATION
		static readonly Guid DecoderKategorie = new Guid("d6c02d4b-6833-45b4-971a-05a4b04bab91");

		[UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int LangFn(IntPtr self, out long wert);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int ZeigerFn(IntPtr self, out IntPtr wert);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int SperrFn(IntPtr self, out IntPtr daten, out int max, out int laenge);
		[UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int OhneFn(IntPtr self);

		readonly LeserLeben leben = new LeserLeben();
		readonly ManualResetEvent zaehlerDa = new ManualResetEvent(false);
		VideoLeserProbe.Quelle.ILeser leser;
		VideoLeserRueckruf rueckruf;
		LeserStand stand;
		ZaehlerGrenze zaehler;
		DxgiTafel tafel;
		bool tafelVersucht;
		byte[] bild;
		IntPtr video;
		int epoche, nr, anfrage, phase = 1;
		int breite, hoehe, stride;
		bool h264, decoderGelesen, typDa, strideDa, seekAuftrag, zielUnter;
		string clsid = "nicht-gelesen", kategorie = "", subtyp = "";
		bool inHardware;
		int hardwareAnzahl;
		long dauer100ns, ziel100ns, faelligMs;
		volatile bool pause, stopp, beendet, schleife, tonStumm;
		volatile int praesentiert;

		public string Rolle = "";
		public bool Pausiert { get { return pause; } }
		public bool Beendet { get { return beendet; } }
		public int Praesentiert { get { return praesentiert; } }
		public bool UhrDa { get { return stand.UhrDa; } }
		public long Uhr100ns { get { return stand.Uhr100ns; } }

		static T F<T>(IntPtr com, int slot) where T : class
		{
			// Reads the object's method table and takes entry number slot. On 64-bit, slot 41 sits
			// at byte offset 41 * 8 = 328.
			return (T)(object)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(Marshal.ReadIntPtr(com), slot * IntPtr.Size), typeof(T));
		}

		public bool Oeffnen(string datei, int epoche, IntPtr video, bool tonStumm, bool schleife)
		{
			this.epoche = epoche; this.video = video; this.tonStumm = tonStumm; this.schleife = schleife;
			stand = new LeserStand { Weg = "reader", Epoche = epoche, Decoder = "nicht-gelesen" };
			VideoDesktopHost.LeserWand.Restart();
			VideoDesktopHost.LeserBildFertig.Reset(); VideoDesktopHost.LeserPauseAngewendet.Reset(); VideoDesktopHost.LeserWeiterAngewendet.Reset();
			VideoDesktopHost.LeserPresentAnzahl = VideoDesktopHost.LeserPresentVor = VideoDesktopHost.LeserPresentPause = 0;
			VideoDesktopHost.LeserPresentWeiter = VideoDesktopHost.LeserPresentNachStopp = VideoDesktopHost.LeserReadAnzahl = 0;
			hardwareAnzahl = NativeMf.HardwareClsids().Count;
			IMFAttributes attr;
			int hr = NativeMf.MFCreateAttributes(out attr, 2);
			if (hr < 0 || attr == null) { Log.Schreiben("LESER attribute hr=0x" + hr.ToString("X8") + " epoche=" + epoche); return false; }
			IntPtr zeiger = IntPtr.Zero;
			try
			{
				rueckruf = new VideoLeserRueckruf(this);
				Guid k = RueckrufSchluessel, v = Videoverarbeitung;
				attr.SetUnknown(ref k, rueckruf);
				attr.SetUINT32(ref v, 1);
				AbbauEntscheid.ReaderCreate++;
				hr = VideoLeserProbe.Quelle.MFCreateSourceReaderFromURL(datei, attr, out zeiger);
			}
			finally { Marshal.ReleaseComObject(attr); }
			Log.Schreiben("LESER oeffnen hr=0x" + hr.ToString("X8") + " epoche=" + epoche + " rolle=" + (Rolle.Length == 0 ? "primaer" : Rolle));
			if (hr < 0 || zeiger == IntPtr.Zero) return false;
			// GetObjectForIUnknown holds its own reference, so the raw reference from the create
			// call is released at once.
			leser = (VideoLeserProbe.Quelle.ILeser)Marshal.GetObjectForIUnknown(zeiger);
			Marshal.Release(zeiger);
			try
			{
				leser.SetStreamSelection(AlleStroeme, false);
				leser.SetStreamSelection(ErsterVideo, true);
				IMFAttributes nativ;
				if (leser.GetNativeMediaType(ErsterVideo, 0, out nativ) >= 0 && nativ != null)
				{
					Guid u = Untertyp, g = NativeMf.FrameSize; Guid sub; ulong groesse;
					nativ.GetGUID(ref u, out sub);
					nativ.GetUINT64(ref g, out groesse);
					// The frame size packs width into the high 32 bits and height into the low
					// ones. For example, 1920x1080 arrives as 0x0000078000000438.
					h264 = sub == H264; breite = (int)(groesse >> 32); hoehe = (int)(groesse & 0xFFFFFFFFu);
					Marshal.ReleaseComObject(nativ);
				}
				IMFAttributes typ;
				if (VideoLeserProbe.Quelle.MFCreateMediaType(out typ) < 0 || typ == null) return false;
				Guid h = Haupttyp, t = Untertyp, vid = Video, rgb = Rgb32;
				typ.SetGUID(ref h, ref vid);
				typ.SetGUID(ref t, ref rgb);
				hr = leser.SetCurrentMediaType(ErsterVideo, IntPtr.Zero, typ);
				Marshal.ReleaseComObject(typ);
				Log.Schreiben("LESER ausgang hr=0x" + hr.ToString("X8") + " subtype=RGB32 quelle=" + breite + "x" + hoehe + " h264=" + (h264 ? "ja" : "nein"));
				if (hr < 0) return false;
				// The block is pinned so the native call can write the duration into it. If the
				// call throws, the block stays as allocated and PositionLesen reads that.
				byte[] block = new byte[24];
				GCHandle halt = GCHandle.Alloc(block, GCHandleType.Pinned);
				try { Guid d = Dauer; leser.GetPresentationAttribute(Medienquelle, ref d, halt.AddrOfPinnedObject()); }
				catch { }
				finally { halt.Free(); }
				int vt;
				dauer100ns = LeserUhr.PositionLesen(block, out vt);
			}
			catch (Exception ex)
			{
				Log.Schreiben("LESER oeffnen " + ex.GetType().Name + " epoche=" + epoche);
				return false;
			}
			VideoDesktopHost.LeserQuelleBreite = breite;
			VideoDesktopHost.LeserQuelleHoehe = hoehe;
			// Timer 4 at 10 ms drives Takt. Abbauen kills the same id.
			NativeMf.SetTimer(video, (IntPtr)4, 10, IntPtr.Zero);
			return true;
		}

		/// <summary>Laeuft auf dem Thread des Quellenlesers: Paket bauen und ins Fenster stellen.</summary>
		public void RueckrufSample(int hr, uint flags, long zeit, bool sampleDa, IntPtr sample)
		{
			leben.ImCallback(() =>
			{
				leben.LesenEndet();
				// The sample is only borrowed for the callback, so it gets its own reference here.
				// Freigeben balances every AddRef, on the window thread, in Leeren, or below when
				// posting fails.
				if (!leben.DarfZustellen(NativeMf.IsWindow(video))) return;
				if (sample != IntPtr.Zero) { Marshal.AddRef(sample); leben.SampleGehalten(); }
				VideoLeserPaket p = new VideoLeserPaket { Epoche = epoche, Nr = ++nr, Hr = hr, Flags = flags, Zeit100ns = zeit, ZeitDa = sampleDa, Sample = sample };
				GCHandle g = GCHandle.Alloc(p);
				// A packet that was not posted is never received, so its handle and sample are
				// released here.
				if (!NativeMf.PostMessage(video, MsgPaket, IntPtr.Zero, GCHandle.ToIntPtr(g))) { g.Free(); Freigeben(sample); }
			});
		}

		public void RueckrufFlush()
		{
			leben.ImCallback(() => leben.LesenEndet());
			Log.Schreiben("LESER flush epoche=" + epoche);
		}

		/// <summary>Ein Paket auf dem Fensterthread.</summary>
		public void Verarbeiten(IntPtr lParam)
		{
			// The handle is freed first. The finally below releases the sample even when the
			// packet is rejected or Schritt throws.
			GCHandle g = GCHandle.FromIntPtr(lParam);
			VideoLeserPaket p = (VideoLeserPaket)g.Target;
			g.Free();
			try
			{
				// Packets from an older epoch, or after stop, are dropped. Their samples are still
				// released by the finally.
				if (!VideoLeserTakt.Annehmen(p.Epoche, epoche, stopp)) return;
				LeserLage lage = Lage(true, p.Hr, p.Flags, p.Sample != IntPtr.Zero, p.ZeitDa, p.Zeit100ns);
				Ausfuehren(LeserUhr.Schritt(stand, lage), p.Sample);
			}
			finally { Freigeben(p.Sample); }
		}

		/// <summary>WM_TIMER 4: ohne Paket entscheiden, ob gelesen, gewartet oder nachgelesen wird.</summary>
		public void Takt(string quelle)
		{
			if (leser == null || beendet) return;
			// faelligMs is 64-bit and written with Interlocked.Exchange, so it is read atomically
			// here too.
			bool faellig = VideoDesktopHost.LeserWand.ElapsedMilliseconds >= Interlocked.Read(ref faelligMs);
			if (VideoLeserTakt.Naechster(stopp, pause, leben.LesenOffen, faellig || seekAuftrag) != "lesen") return;
			LeserLage lage = Lage(false, 0, 0, false, false, 0);
			// Cleared only after Lage has captured it, so one seek request feeds exactly one step.
			seekAuftrag = false;
			Ausfuehren(LeserUhr.Schritt(stand, lage), IntPtr.Zero);
		}

		LeserLage Lage(bool gelesen, int hr, uint flags, bool sampleDa, bool zeitDa, long zeit)
		{
			return new LeserLage
			{
				Epoche = epoche, Gelesen = gelesen, Hr = hr, Flags = flags, SampleDa = sampleDa, ZeitDa = zeitDa, Zeit100ns = zeit,
				Pause = pause, Schleife = schleife, TonStumm = tonStumm, SuchenErledigt = true, PipelineLeer = !leben.LesenOffen,
				SeekAuftrag = seekAuftrag, ZielDa = seekAuftrag, Ziel100ns = ziel100ns, ZielUnter = zielUnter,
				DecoderGelesen = decoderGelesen, Clsid = clsid, Kategorie = kategorie, InHardwareListe = inHardware,
				SubtypDa = typDa, Subtyp = subtyp, StrideDa = strideDa, Stride = stride, Puffer = "speicher"
			};
		}

		void Ausfuehren(LeserSchritt s, IntPtr sample)
		{
			stand = s.Stand;
			switch (s.Aktion)
			{
				case "rahmen":
					if (VideoLeserTakt.Zeigen(stopp, pause)) Zeigen(sample);
					if (s.ZielGelandet) VideoDesktopHost.LeserZielErreicht = 1;
					break;
				case "decoder-lesen": DecoderLesen(); break;
				case "typ-lesen": case "stroeme-neu": TypLesen(); break;
				case "suchen": Suchen(ziel100ns); break;
				case "suchen-anfang": VideoDesktopHost.LeserEndeAnzahl++; Suchen(0); break;
				case "lesen": case "vor-ziel": case "ticken": case "verwerfen": Lesen(); break;
				case "datei-ende":
					beendet = true; VideoDesktopHost.LeserEndeAnzahl++;
					Log.Schreiben("LESER ende schleife=nein epoche=" + epoche);
					break;
				case "lesen-fehler":
					beendet = true;
					Log.Schreiben("VIDEO abbruch erkannt rolle=" + (Rolle.Length == 0 ? "primaer" : Rolle) + " epoche=" + epoche + " grund=decoder weg=reader");
					WiedergabeAbbruch.Melden(Rolle, epoche, "decoder", "leser lesen-fehler");
					break;
			}
		}

		void Lesen()
		{
			// The gate is checked again so that at most one ReadSample is outstanding.
			if (VideoLeserTakt.Naechster(stopp, pause, leben.LesenOffen, true) != "lesen") return;
			// Marked before the call, because the reader thread may call back before ReadSample
			// returns.
			leben.LesenBeginnt();
			int hr = leser.ReadSample(ErsterVideo, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
			VideoDesktopHost.LeserReadAnzahl++;
			// The open-read mark is closed here, so Takt does not keep waiting on a read that
			// failed to start.
			if (hr < 0) { leben.LesenEndet(); Log.Schreiben("LESER ReadSample hr=0x" + hr.ToString("X8") + " epoche=" + epoche); }
		}

		void Suchen(long ziel)
		{
			byte[] block = LeserUhr.Position(ziel);
			GCHandle halt = GCHandle.Alloc(block, GCHandleType.Pinned);
			// A null time format means the position is in 100-ns units.
			try { Guid zeit = Guid.Empty; leser.SetCurrentPosition(ref zeit, halt.AddrOfPinnedObject()); }
			catch (Exception ex) { Log.Schreiben("LESER suchen " + ex.GetType().Name + " epoche=" + epoche); }
			finally { halt.Free(); }
			Lesen();
		}

		void DecoderLesen()
		{
			decoderGelesen = true;
			Guid kat; IntPtr transform;
			if (leser.GetTransformForStream(ErsterVideo, 0, out kat, out transform) >= 0 && transform != IntPtr.Zero)
			{
				kategorie = kat.ToString("D");
				VideoLeserProbe.IPersistKlasse persist = Marshal.GetObjectForIUnknown(transform) as VideoLeserProbe.IPersistKlasse;
				Guid klasse;
				if (persist != null && persist.GetClassID(out klasse) >= 0)
				{
					clsid = klasse.ToString("D");
					inHardware = NativeMf.HardwareClsids().Contains(klasse);
				}
				if (persist != null) Marshal.ReleaseComObject(persist);
				Marshal.Release(transform);
			}
			bool gelesen = clsid != "nicht-gelesen";
			// The clsid text is parsed only when it was really read, so the placeholder never
			// reaches the Guid constructor.
			string fakt = VideoDecodePfad.Fakt(gelesen, gelesen && kategorie == DecoderKategorie.ToString("D"), h264, inHardware,
				gelesen && new Guid(clsid) == VideoDecodePfad.MicrosoftH264, false, hardwareAnzahl);
			VideoDesktopHost.LeserDecoderKlasse = VideoDecodePfad.Klasse(fakt);
			VideoDesktopHost.LeserDecoderClsid = clsid;
			Log.Schreiben("LESER decoder fakt=" + fakt + " klasse=" + VideoDesktopHost.LeserDecoderKlasse + " clsid=" + clsid + " epoche=" + epoche);
		}

		void TypLesen()
		{
			IMFAttributes typ;
			try
			{
				leser.GetCurrentMediaType(ErsterVideo, out typ);
				Guid u = Untertyp, s = Schrittweite; Guid sub; uint wert;
				typ.GetGUID(ref u, out sub);
				subtyp = sub.ToString("D"); typDa = true;
				// If the stride attribute cannot be read, tightly packed RGB32 rows are assumed.
				// For example, 1280 wide gives 5120 bytes.
				try { typ.GetUINT32(ref s, out wert); stride = (int)wert; strideDa = true; } catch { stride = breite * 4; strideDa = true; }
				Marshal.ReleaseComObject(typ);
			}
			catch (Exception ex) { Log.Schreiben("LESER typ " + ex.GetType().Name + " epoche=" + epoche); }
			Lesen();
		}

		void Zeigen(IntPtr sample)
		{
			IntPtr puffer = IntPtr.Zero;
			int hr = sample == IntPtr.Zero ? -1 : F<ZeigerFn>(sample, 41)(sample, out puffer);   // ConvertToContiguousBuffer
			if (hr >= 0 && puffer != IntPtr.Zero)
			{
				IntPtr daten; int max, laenge;
				// Slot 3 locks the buffer. Slot 4 below unlocks it before presenting, so drawing
				// never holds the lock.
				hr = F<SperrFn>(puffer, 3)(puffer, out daten, out max, out laenge);
				if (hr >= 0)
				{
					// One RGB32 row is width * 4 bytes. The step is |stride|, but never less than
					// one row. For example, 1280 wide with stride -5120 gives row 5120 and step
					// 5120.
					int zeile = breite * 4, schritt = Math.Abs(stride) >= zeile ? Math.Abs(stride) : zeile;
					if (bild == null || bild.Length != zeile * hoehe) bild = new byte[zeile * hoehe];
					// Copying stops at the first row that would read past laenge. Later rows keep
					// the previous frame's bytes.
					for (int y = 0; y < hoehe && (long)(y + 1) * schritt <= laenge; y++)
						Marshal.Copy(daten + (stride < 0 ? hoehe - 1 - y : y) * schritt, bild, y * zeile, zeile);
					F<OhneFn>(puffer, 4)(puffer);
					hr = Ausgeben() ? 0 : -1;
				}
				// Balances the reference handed out by ConvertToContiguousBuffer.
				Marshal.Release(puffer);
			}
			VideoDesktopHost.LeserPresentHr = hr;
			if (hr < 0) return;
			praesentiert++;
			VideoDesktopHost.LeserPresentAnzahl++;
			// Phase 1 is before any pause, 2 is paused, 3 is resumed, and 4 is after stop.
			if (phase == 1) VideoDesktopHost.LeserPresentVor++;
			else if (phase == 2) VideoDesktopHost.LeserPresentPause++;
			else if (phase == 3) VideoDesktopHost.LeserPresentWeiter++;
			else VideoDesktopHost.LeserPresentNachStopp++;
			VideoDesktopHost.LeserBildFertig.Set();
			VideoDesktopHost.BildMelden(epoche, "present-epoche", Rolle);
			long d = 0;
			if (sample != IntPtr.Zero) F<LangFn>(sample, 37)(sample, out d);                   // GetSampleDuration
			// The duration in 100 ns is scaled by tempo. At 333333 and TempoProzent 200, 166666
			// goes to WarteMs.
			Interlocked.Exchange(ref faelligMs, VideoDesktopHost.LeserWand.ElapsedMilliseconds + VideoLeserTakt.WarteMs(d * 100 / VideoDesktopHost.TempoProzent));
		}

		bool Ausgeben()
		{
			// DXGI is tried only once per session. If it fails, GDI draws every later frame.
			if (!tafelVersucht)
			{
				tafelVersucht = true;
				string grund;
				tafel = DxgiTafel.Erzeugen(video, breite, hoehe, out grund);
				Log.Schreiben("LESER tafel " + (tafel != null ? "dxgi " : "gdi grund=") + grund + " epoche=" + epoche);
			}
			if (tafel != null) return tafel.Zeigen(bild, breite, hoehe);
			// A negative height gives a top-down bitmap, matching the row order in bild.
			NativeMf.BITMAPINFO bi = new NativeMf.BITMAPINFO { biSize = 40, biWidth = breite, biHeight = -hoehe, biPlanes = 1, biBitCount = 32 };
			IntPtr dc = NativeMf.GetDC(video);
			// Returns the number of scan lines drawn, so 0 counts as failure.
			int n = NativeMf.SetDIBitsToDevice(dc, 0, 0, (uint)breite, (uint)hoehe, 0, 0, 0u, (uint)hoehe, bild, ref bi, 0);
			NativeMf.ReleaseDC(video, dc);
			return n > 0;
		}

		public void PauseSetzen(bool an)
		{
			// A repeated call with the same state changes neither the phase nor the events.
			if (pause == an) return;
			pause = an;
			phase = an ? 2 : 3;
			VideoDesktopHost.LeserPhasenWechsel = Stopwatch.GetTimestamp();
			long ms = VideoDesktopHost.LeserWand.ElapsedMilliseconds;
			if (an) { VideoDesktopHost.LeserPauseWandMs = ms; VideoDesktopHost.LeserPauseAngewendet.Set(); }
			else { VideoDesktopHost.LeserWeiterWandMs = ms; Interlocked.Exchange(ref faelligMs, ms); VideoDesktopHost.LeserWeiterAngewendet.Set(); }
			Log.Schreiben("PAUSE leser " + (an ? "an" : "aus") + " wandMs=" + ms + " rolle=" + (Rolle.Length == 0 ? "primaer" : Rolle) + " epoche=" + epoche);
		}

		public void SchleifeSetzen(bool an)
		{
			schleife = an;
			Log.Schreiben("LOOP gesetzt weg=reader gewuenscht=" + (an ? "ja" : "nein") + " epoche=" + epoche);
		}

		/// <summary>Sucht kurz vor das Dateiende, um Ende und Neuanfang zu pruefen.</summary>
		public void EndeAnsteuern()
		{
			VideoDesktopHost.LeserEndauftrag++;
			string auftrag = VideoLeserMessung.Endauftrag(stopp, leser != null, VideoDesktopHost.LeserEndeAnzahl > 0, true, dauer100ns > 0, VideoDesktopHost.LeserZielErreicht != 0);
			Log.Schreiben("LESER endauftrag=" + auftrag + " dauer100ns=" + dauer100ns + " epoche=" + epoche);
			if (auftrag != "suchen-ende") return;
			// The target is one second before the end (10,000,000 * 100 ns). It is clamped to 0
			// for shorter files.
			ziel100ns = Math.Max(0L, dauer100ns - 10000000L);
			zielUnter = false;
			seekAuftrag = true;
		}

		/// <summary>Messpunkt fuer ZaehlerLesen, auf dem Fensterthread genommen.</summary>
		public void ZaehlerAufSta()
		{
			Process p = Process.GetCurrentProcess();
			ZaehlerStand z = new ZaehlerStand
			{
				Gueltig = true, Pid = p.Id, StartTicks = p.StartTime.Ticks, WandTicks = Stopwatch.GetTimestamp(), WandFrequenz = Stopwatch.Frequency,
				Cpu100ns = p.TotalProcessorTime.Ticks, ArbeitBytes = p.WorkingSet64, PrivatBytes = p.PrivateMemorySize64,
				Phase = phase, PhasenWechsel = VideoDesktopHost.LeserPhasenWechsel, Epoche = epoche,
				ReadAnzahl = VideoDesktopHost.LeserReadAnzahl, PresentAnzahl = VideoDesktopHost.LeserPresentAnzahl,
				Format = typDa ? subtyp : "", QuelleBreite = breite, QuelleHoehe = hoehe,
				AusgabeBreite = VideoDesktopHost.AusgabeBreite, AusgabeHoehe = VideoDesktopHost.AusgabeHoehe, Stride = stride
			};
			VideoDesktopHost.LeserRessourcePid = p.Id;
			if (pause) VideoDesktopHost.LeserRessourcePause++; else VideoDesktopHost.LeserRessourceLauf++;
			zaehler = new ZaehlerGrenze { AnfrageNr = anfrage, PresentNr = praesentiert, Stand = z };
			zaehlerDa.Set();
		}

		public void ZaehlerLesen(out ZaehlerGrenze g)
		{
			// Reset before posting, so a snapshot signalled for an earlier request is not taken.
			zaehlerDa.Reset();
			Interlocked.Increment(ref anfrage);
			// If posting fails or 2 s pass, an empty boundary with only the request number is
			// returned. When called on the window thread itself, the wait always runs out, since
			// the message cannot be handled meanwhile.
			g = NativeMf.PostMessage(video, MsgZaehler, IntPtr.Zero, IntPtr.Zero) && zaehlerDa.WaitOne(2000) ? zaehler : new ZaehlerGrenze { AnfrageNr = anfrage };
		}

		public void StoppAnnehmen()
		{
			stopp = true;
			phase = 4;
			VideoDesktopHost.LeserStoppWandMs = VideoDesktopHost.LeserWand.ElapsedMilliseconds;
			leben.GeschlossenSetzen();
		}

		/// <summary>Gibt den Leser frei, wenn kein Rueckruf und kein Lesen mehr offen ist; sonst bleibt er verwurzelt.</summary>
		public bool Abbauen()
		{
			stopp = true;
			leben.GeschlossenSetzen();
			NativeMf.KillTimer(video, (IntPtr)4);
			// Flushing only when a read is open ends that read through the flush callback.
			if (leser != null && leben.LesenOffen)
			{
				try { leser.Flush(ErsterVideo); } catch (Exception ex) { Log.Schreiben("LESER flush " + ex.GetType().Name); }
			}
			// Leeren drains queued packets and releases their samples while the release is
			// attempted.
			string frei = leben.FreigabeVersuch(2000, Leeren);
			Log.Schreiben("LESER abbau freigabe=" + frei + " zustellungen=" + leben.Zustellungen + " nichtZugestellt=" + leben.NichtZugestellt
				+ " gehalten=" + leben.SampleHalt + " praesentiert=" + praesentiert + " epoche=" + epoche);
			// While a callback or read may still be open, the session stays reachable through
			// LeserAbbauWurzel and the reader is not released.
			if (frei != "frei")
			{
				VideoDesktopHost.LeserAbbauOffen = 1;
				VideoDesktopHost.LeserAbbauWurzel = this;
				return false;
			}
			if (tafel != null) { tafel.Dispose(); tafel = null; }
			// The reader is released only after the release attempt reported it free.
			if (leser != null) { Marshal.FinalReleaseComObject(leser); leser = null; }
			rueckruf = null;
			return true;
		}

		bool Leeren()
		{
			NativeMf.MSG m;
			// The filter takes only packet messages. Each handle is freed exactly once, either
			// here or in Verarbeiten.
			while (NativeMf.PeekMessage(out m, video, MsgPaket, MsgPaket, NativeMf.PM_REMOVE))
			{
				GCHandle g = GCHandle.FromIntPtr(m.lParam);
				VideoLeserPaket p = (VideoLeserPaket)g.Target;
				g.Free();
				Freigeben(p.Sample);
			}
			return true;
		}

		void Freigeben(IntPtr sample)
		{
			// Null samples were never given a reference, so there is nothing to balance.
			if (sample == IntPtr.Zero) return;
			Marshal.Release(sample);
			leben.SampleAbgegeben();
		}
	}
}
