using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Dorletia
{
    /// <summary>
    /// File .ini per scritture concorrenti.
    ///
    /// Le scritture non vanno sul file a ogni chiamata: si accodano in memoria e un unico
    /// thread consumatore le applica al file a intervalli regolari (FlushInterval) o al
    /// superamento di FlushAfterChanges, con un solo rename finale.
    /// Letture e catalogazione passano dallo stesso consumatore.
    ///
    /// - più scritture sullo STESSO (section, key) diventano UNA sola riga: nessun file che "esplode"
    /// </summary>
    public class IniFileStream : AIniFile
    {
        /// <summary>Flush del file: ogni quante modifiche accodate (default 50).</summary>
        public int FlushAfterChanges = 50;

        /// <summary>Flush del file: intervallo massimo tra una scrittura e la successiva.</summary>
        public TimeSpan FlushInterval = TimeSpan.FromSeconds(2);

        /// <summary>Tempo massimo di attesa di una risposta dal consumatore per una lettura.</summary>
        public int RequestTimeoutMs = 5000;

        /// <summary>Sezione delle voci di touch.</summary>
        public string TouchSection = "STATUS";

        /// <summary>Voce con la data dell'ultima scrittura.</summary>
        public string TouchKey = "LastWrite";

        /// <summary>Voce con la coppia sezione|voce dell'ultima scrittura.</summary>
        public string TouchTripletKey = "LastWriteTriplet";

        //pendenti: (section, key) unico, nessuna riga duplicata anche con migliaia di scritture
        private readonly ConcurrentUniqueQueue _writes = new ConcurrentUniqueQueue();
        private readonly ConcurrentUniqueQueue _deletes = new ConcurrentUniqueQueue();
        private volatile Thread _consumer;
        private volatile bool _stopping;
        private bool _signaled;
        private readonly object _signal = new object();
        private readonly object _consumerStartLock = new object();
        private readonly object _fileLock = new object();
        private DateTime _lastFlush = DateTime.UtcNow;

        /// <summary>Contatori di diagnosi: scritture del file, scritture fallite e rename riproposti.</summary>
        public int diagRewrites, diagFailedRewrites, diagPromotionRetries;

        public IniFileStream(string iniPath, bool useMutex = true) : base(iniPath, useMutex)
        {
        }

        /// <summary>
        /// Scrive sul file .ini. null (o vuoto) su Value cancella la voce, null su Key e Value cancella l'intera sezione.
        /// Non tocca il file: la modifica passa dai pendenti e viene applicata da
        /// Flush in un secondo momento; Value non viene validato.
        /// </summary>
        public override bool IniWriteValue(string Section, string Key, string Value)
        {
            if (string.IsNullOrEmpty(Section)) { return true; }

            Key = string.IsNullOrEmpty(Key) ? null : Key.Replace("=", "");
            Value = string.IsNullOrEmpty(Value) ? null : Value;

            _Enqueue(Section, Key, Value);

            //Il touch non va aggiunto sulle scritture di servizio: KEY o TRIPLET
            if (Key != null && !string.IsNullOrEmpty(TouchSection)
                && Key != TouchKey && Key != TouchTripletKey)
            {
                lastWrite = DateTime.UtcNow;
                if (!string.IsNullOrEmpty(TouchKey))
                {
                    _Enqueue(TouchSection, TouchKey, lastWrite.ToString("yyyyMMddHHmmss"));
                }

                if (!string.IsNullOrEmpty(TouchTripletKey))
                {
                    _Enqueue(TouchSection, TouchTripletKey, Section + "|" + Key);
                }
            }

            _StartConsumer();
            if (_writes.Count + _deletes.Count >= FlushAfterChanges)
            {
                _Wake();
            }

            return true;
        }

        /// <summary>
        /// Scrive più voci in un colpo solo. I parametri arrivano a triplette: nome della sezione,
        /// nome della voce e valore, nel rispetto della sequenza.
        /// </summary>
        public bool WriteValues(params string[] section_key_value)
        {
            if (section_key_value == null || section_key_value.Length % 3 != 0) { return false; }

            for (var i = 0; i < section_key_value.Length; i += 3)
            {
                IniWriteValue(section_key_value[i], section_key_value[i + 1], section_key_value[i + 2]);
            }

            return true;
        }

        /// <summary>Toglie una voce del file.</summary>
        public void RemoveIniKey(string section, string keyToRemove)
        {
            IniWriteValue(section, keyToRemove, null);
        }

        /// <summary>Toglie una sezione del file.</summary>
        public void RemoveIniSection(string section)
        {
            IniWriteValue(section, null, null);
        }

        /// <summary>
        /// Lettura di una voce del file. Passa dal consumatore: la lettura vede anche le scritture
        /// ancora in attesa di flush (l'ultimo pendente per (section, key) ha sempre ragione).
        /// </summary>
        public override string IniReadValue(string Section, string Key, string DefaultValue = "")
        {
            if (string.IsNullOrEmpty(Section) || string.IsNullOrEmpty(Key)) { return DefaultValue; }
            Key = Key.Replace("=", "");

            //In shutdown, o dal thread consumatore stesso, la richiesta non si serve: lettura diretta.
            if (_stopping || Thread.CurrentThread == _consumer)
            {
                Interlocked.Increment(ref diagServedByCaller);
                return _Answer(Section, Key, DefaultValue);
            }

            var request = Request.Read(Section, Key, DefaultValue);
            if (_Submit(request))
            {
                Interlocked.Increment(ref diagServedByConsumer);
                return request.Result;
            }

            //il consumatore è lento o fermo: si risponde direttamente
            Interlocked.Increment(ref diagServedByCaller);
            return _Answer(Section, Key, DefaultValue);
        }

        /// <summary>Lettura voce intera.</summary>
        public int IniReadInteger(string Section, string Key, int DefaultValue = 0)
        {
            int ret;
            return int.TryParse(IniReadValue(Section, Key), out ret) ? ret : DefaultValue;
        }

        /// <summary>Lettura voce long.</summary>
        public long IniReadLong(string Section, string Key, long DefaultValue = 0)
        {
            long ret;
            return long.TryParse(IniReadValue(Section, Key), out ret) ? ret : DefaultValue;
        }

        /// <summary>Lettura voce booleana.</summary>
        public bool IniReadBool(string Section, string Key, bool DefaultValue)
        {
            var value = IniReadValue(Section, Key);
            return value == "" ? DefaultValue : new[] { "true", "t", "yes", "y", "si", "s", "1" }.Contains(value.ToLowerInvariant());
        }

        /// <summary>Lettura voce con data (invariant culture).</summary>
        public DateTime IniReadDateTime(string Section, string Key, string dateFormat, DateTime DefaultValue)
        {
            var value = IniReadValue(Section, Key);
            DateTime result;
            return value != "" && DateTime.TryParseExact(value, dateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out result)
                ? result : DefaultValue;
        }

        /// <summary>
        /// Scrive su file le modifiche pendenti. Dal thread consumatore (o in shutdown) si scrive in modo
        /// sincrono; dagli altri thread la richiesta aspetta durante il flush e le scritture
        /// successive si accodano per il giro dopo.
        /// </summary>
        public void Flush()
        {
            if (_stopping || Thread.CurrentThread == _consumer)
            {
                _WriteFile();
                return;
            }

            if (!_writes.Any() && !_deletes.Any() && !_writingNow) { return; }

            if (!_Submit(Request.Flush()))
            {
                _WriteFile();
            }
        }

        private volatile bool _writingNow;

        /// <summary>
        /// Ferma il consumatore (attesa massima 2 secondi) e scrive su file tutte le modifiche pendenti.
        /// </summary>
        public override void Dispose()
        {
            _stopping = true;
            _Wake();
            try { _consumer?.Join(2000); } catch { }

            try { _WriteFile(); } catch { }
        }

        #region Consumatore

        private void _Wake()
        {
            lock (_signal)
            {
                _signaled = true;
                Monitor.Pulse(_signal);
            }
        }

        public int diagServedByConsumer, diagServedByCaller;

        private bool _Submit(Request request)
        {
            _requests.Enqueue(request);
            _StartConsumer();
            _Wake();
            return request.WaitUntilServed(RequestTimeoutMs);
        }

        private void _StartConsumer()
        {
            if (_consumer != null || _stopping) { return; }
            lock (_consumerStartLock)
            {
                if (_consumer == null && !_stopping)
                {
                    var consumer = new Thread(_ConsumerLoop) { IsBackground = true, Name = "IniFileStream" };
                    _consumer = consumer;
                    consumer.Start();
                }
            }
        }

        private void _ConsumerLoop()
        {
            while (!_stopping)
            {
                try
                {
                    var remaining = (_lastFlush + FlushInterval - DateTime.UtcNow).TotalMilliseconds;
                    var timeout = (int)Math.Max(1, Math.Min(FlushInterval.TotalMilliseconds, remaining));

                    lock (_signal)
                    {
                        if (!_signaled)
                        {
                            Monitor.Wait(_signal, timeout);
                        }
                        _signaled = false;
                    }

                    _ServeRequests();

                    if (_writes.Count + _deletes.Count >= FlushAfterChanges
                        || DateTime.UtcNow - _lastFlush >= FlushInterval)
                    {
                        _WriteFile();
                    }
                }
                catch (Exception ex)
                {
                    _Log("Consumatore: " + ex.Message);
                    Thread.Sleep(50);
                }
            }

            //Shutdown: ultimi giri prima di chiudere il file.
            try { _ServeRequests(); } catch { }
            try { _WriteFile(); } catch { }
        }

        private void _ServeRequests()
        {
            Request request;
            while (_requests.TryDequeue(out request))
            {
                try
                {
                    if (request.IsFlush) { _WriteFile(); }
                    else { request.Result = _Answer(request.Section, request.Key, request.DefaultValue); }
                }
                catch (Exception ex)
                {
                    _Log("Richiesta [" + request.Section + "] " + request.Key + ": " + ex.Message);
                }
                finally
                {
                    request.Serve();
                }
            }
        }

        //La coda delle richieste è esterna ai due contenitori di pendenti: condivide solo _signal.
        private readonly ConcurrentQueue<Request> _requests = new ConcurrentQueue<Request>();

        private const string NEW_LINE = "\r\n";
        private const FileShare SHARE_ALL = FileShare.ReadWrite | FileShare.Delete;

        private class Request
        {
            public readonly string Section;
            public readonly string Key;
            public readonly string DefaultValue;
            public readonly bool IsFlush;
            public string Result;
            bool _served;

            private Request(string section, string key, string defaultValue, bool isFlush)
            {
                Section = section; Key = key; DefaultValue = defaultValue; Result = defaultValue; IsFlush = isFlush;
            }

            public static Request Read(string section, string key, string defaultValue)
            {
                return new Request(section, key, defaultValue, false);
            }

            public static Request Flush()
            {
                return new Request(null, null, null, true);
            }

            public bool WaitUntilServed(int timeoutMs)
            {
                lock (this)
                {
                    if (!_served) { Monitor.Wait(this, timeoutMs); }
                    return _served;
                }
            }

            public void Serve()
            {
                lock (this)
                {
                    _served = true;
                    Monitor.Pulse(this);
                }
            }
        }
        #endregion
        #region Pendenti

        private void _Enqueue(string section, string key, string value)
        {
            if (value == null)
            {
                //Cancellazione: sostituisce le scritture pendenti e resta in coda fino al flush successivo.
                if (key == null) { _writes.RemoveSection(section); }
                else { _writes.Remove(section, key); }
                _deletes.Enqueue(section, key, null);
            }
            else
            {
                _deletes.Remove(section, key);
                _writes.Enqueue(section, key, value);
            }
        }

        private string _Answer(string section, string key, string defaultValue)
        {
            string[] pending;
            if (_writes.TryGetValue(section, key, out pending))
            {
                return pending[2];
            }

            if (_deletes.Contains(section, key) || _deletes.Contains(section, null))
            {
                return defaultValue;
            }

            var fileValue = _ReadFromFile(section, key);
            return string.IsNullOrEmpty(fileValue) ? defaultValue : fileValue;
        }
        #endregion

        #region ===== FILE =====

        private void _WriteFile()
        {
            lock (_fileLock)
            {
                var deletes = _deletes.TakeAll();
                var writes = _writes.TakeAll();
                _lastFlush = DateTime.UtcNow;

                if (writes.Count == 0 && deletes.Count == 0) { return; }

                _writingNow = true;
                try
                {
                    _ApplyToFile(writes, deletes);
                }
                finally
                {
                    _writingNow = false;
                }
            }
        }

        /// <summary>Questa funzione modifica il file in base alle pendenze da realizzare, mantenendo l'ordine delle sezioni e delle chiavi di ciascuna.</summary>
        private void _ApplyToFile(List<string[]> writes, List<string[]> deletes)
        {
            var filePath = _checkPathTooLong(path);
            var tmp = string.Format("{0}.{1}.tmp", filePath, Process.GetCurrentProcess().Id);

            //Pendenti raggruppati per sezione; cancellazioni di intere sezioni e di singole voci.
            var writesBySection = writes.GroupBy(w => w[0], StringComparer.OrdinalIgnoreCase)
                                        .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
            var sectionsToDelete = new HashSet<string>(
                deletes.Where(d => d[1] == null).Select(d => d[0]), StringComparer.OrdinalIgnoreCase);
            var keysToDelete = new HashSet<string>(
                deletes.Where(d => d[1] != null).Select(d => d[0] + "\0" + d[1]), StringComparer.OrdinalIgnoreCase);

            //Fino a 3 tentativi con pausa crescente: ogni tentativo riparte da un temporaneo
            //nuovo (FileMode.Create); se falliscono tutti le modifiche tornano in coda
            //per il flush successivo.
            var attempt = 1;
            while (true)
            {
                string error;
                try
                {
                    _BuildNewFile(filePath, tmp, writesBySection, sectionsToDelete, keysToDelete);
                    if (_Promote(tmp, filePath))
                    {
                        Interlocked.Increment(ref diagRewrites);
                        break;
                    }
                    error = "rename non riuscito";
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }

                _TryDelete(tmp);
                if (attempt < 3)
                {
                    Thread.Sleep(30 * attempt);
                    attempt++;
                    continue;
                }

                Interlocked.Increment(ref diagFailedRewrites);
                _Log(string.Format("Scrittura non riuscita dopo {0} tentativi ({1}). Modifiche riaccodate.",
                     attempt, error));
                foreach (var w in writes) { if (!_deletes.Contains(w[0], w[1]) && !_deletes.Contains(w[0], null)) { _writes.EnqueueIfAbsent(w); } }
                foreach (var d in deletes) { _deletes.EnqueueIfAbsent(d); }
                return;
            }
        }

        /// <summary>
        /// Sostituisce il file con il temporaneo (MoveFileEx con MOVEFILE_REPLACE_EXISTING),
        /// fino a 40 tentativi a 5 ms l'uno dall'altro.
        /// </summary>
        private bool _Promote(string tmp, string filePath)
        {
            var lastError = 0;
            for (int i = 1; i <= 40; i++)
            {
                if (OperatingSystem.IsWindows() ? MoveFileEx(tmp, filePath, MOVEFILE_REPLACE_EXISTING | MOVEFILE_WRITE_THROUGH)
                                                : _Move(tmp, filePath))
                {
                    return true;
                }

                lastError = Marshal.GetLastWin32Error();
                Interlocked.Increment(ref diagPromotionRetries);
                Thread.Sleep(5);
            }

            _Log(string.Format("Rename respinto 40 volte, ultimo errore Win32 {0}", lastError));
            return false;
        }

        private static bool _Move(string tmp, string filePath)
        {
            try { File.Move(tmp, filePath, true); return true; }
            catch (IOException) { return false; }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool MoveFileEx(string existingFileName, string newFileName, int flags);

        private const int MOVEFILE_REPLACE_EXISTING = 1;
        private const int MOVEFILE_WRITE_THROUGH = 8;

        /// <summary>Questa funzione crea un nuovo temporaneo per riscrivere il file secondo l'ordine delle sezioni e delle chiavi di ciascuna</summary>
        private void _BuildNewFile(string filePath, string tmp, Dictionary<string, List<string[]>> writesBySection,
                                   HashSet<string> sectionsToDelete, HashSet<string> keysToDelete)
        {
            var seenSections = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            using (var source = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.Read, SHARE_ALL))
            using (var reader = new StreamReader(source, Utf16LeWithBom, true))
            using (var target = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(target, Utf16LeWithBom))
            {
                writer.NewLine = NEW_LINE;

                string currentSection = null;
                List<string[]> currentWrites = null;
                var currentSectionDeleted = false;                                  //la sezione corrente deve sparire completamente?
                var writtenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var trimmed = line.Trim();

                    if (_IsSectionHeader(trimmed))
                    {
                        //Le chiavi nuove della sezione conclusa vanno prima dell'intestazione successiva
                        _WriteMissing(writer, currentWrites, writtenKeys);

                        currentSection = trimmed.Substring(1, trimmed.Length - 2).Trim();
                        writtenKeys.Clear();
                        currentWrites = null;

                        if (seenSections.Add(currentSection))                         //pendenti applicati solo alla prima occorrenza
                        {
                            writesBySection.TryGetValue(currentSection, out currentWrites);
                        }
                        currentSectionDeleted = sectionsToDelete.Contains(currentSection);

                        //Sezione cancellata: l'intestazione resta solo se ci sono pendenti da scriverci
                        if (!currentSectionDeleted || currentWrites != null)
                        {
                            writer.WriteLine(line);
                        }
                        continue;
                    }

                    if (currentSectionDeleted) { continue; }

                    var key = _KeyOf(trimmed);
                    if (key != null && currentSection != null)
                    {
                        if (keysToDelete.Contains(currentSection + "\0" + key))
                        {
                            continue;
                        }

                        //Valore aggiornato al posto di quello letto dal file: una riga sola
                        var pending = currentWrites == null ? null
                                    : currentWrites.FirstOrDefault(w => string.Equals(w[1], key, StringComparison.OrdinalIgnoreCase));
                        if (pending != null)
                        {
                            writtenKeys.Add(key);
                            writer.WriteLine(key + "=" + pending[2]);
                            continue;
                        }
                    }

                    writer.WriteLine(line);
                }

                _WriteMissing(writer, currentWrites, writtenKeys);

                //Sezioni nuove nel file: in coda, in ordine di scrittura
                foreach (var kvp in writesBySection)
                {
                    if (seenSections.Contains(kvp.Key)) { continue; }

                    writer.WriteLine("[" + kvp.Key + "]");
                    foreach (var w in kvp.Value)
                    {
                        writer.WriteLine(w[1] + "=" + w[2]);
                    }
                }

                writer.Flush();
                target.Flush(true);
            }
        }

        /// <summary>Scrive le voci pendenti della sezione non ancora scritte</summary>
        private static void _WriteMissing(StreamWriter writer, List<string[]> sectionWrites, HashSet<string> alreadyWritten)
        {
            if (sectionWrites == null) { return; }
            foreach (var w in sectionWrites)
            {
                if (alreadyWritten.Add(w[1]))
                {
                    writer.WriteLine(w[1] + "=" + w[2]);
                }
            }
        }

        /// <summary>
        /// Cerca il valore della chiave nella sezione
        /// senza modificare il file in caso di chiave mancante.
        /// </summary>
        private string _ReadFromFile(string section, string key)
        {
            var filePath = _checkPathTooLong(path);
            try
            {
                if (!File.Exists(filePath)) { return null; }

                using (var source = new FileStream(filePath, FileMode.Open, FileAccess.Read, SHARE_ALL))
                using (var reader = new StreamReader(source, Utf16LeWithBom, true))
                {
                    var inSection = false;
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        var trimmed = line.Trim();
                        if (_IsSectionHeader(trimmed))
                        {
                            if (inSection) { return null; }                           //sezione finita senza la chiave
                            inSection = string.Equals(trimmed.Substring(1, trimmed.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                            continue;
                        }

                        if (!inSection) { continue; }

                        //Una voce per riga: deve iniziare per KEY=, altrimenti è una riga qualsiasi (commento)
                        var idx = trimmed.IndexOf('=');
                        if (idx > 0 && string.Equals(trimmed.Substring(0, idx).Trim(), key, StringComparison.OrdinalIgnoreCase))
                        {
                            return trimmed.Substring(idx + 1).Trim();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _Log("Lettura di [" + section + "] " + key + ": " + ex.Message);
            }
            return null;
        }

        #endregion

        #region ===== CATALOGO =====

        /// <summary>
        /// Elenco delle sezioni, sull'ordine di apparizione nel file e poi in quello delle scritture ancora pendenti.
        /// </summary>
        public string[] GetSectionNames()
        {
            Flush();
            return _ScanFile(null);
        }

        /// <summary>
        /// Elenco delle voci di una sezione, sull'ordine di apparizione nel file e poi in
        /// quello delle scritture ancora pendenti.
        /// </summary>
        public string[] GetEntryNames(string section)
        {
            if (string.IsNullOrEmpty(section)) { return new string[0]; }
            Flush();
            return _ScanFile(section);
        }

        /// <summary>Elenco delle voci e dei valori di una sezione, come Dictionary.</summary>
        public Dictionary<string, string> GetKeyValues(string Section)
        {
            var kvp = new Dictionary<string, string>();

            string[] keys = GetEntryNames(Section);
            foreach (var key in keys)
            {
                kvp[key] = IniReadValue(Section, key);
            }

            return kvp;
        }

        /// <summary>Indica se la sezione esiste nel file, senza distinzione tra maiuscole e minuscole.</summary>
        public bool ContainsSection(string sectionName)
        {
            return GetSectionNames().Contains(sectionName, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Restituisce le sezioni che soddisfano il filtro.</summary>
        public IEnumerable<string> FilterSection(Func<string, bool> filter)
        {
            return GetSectionNames().Where(filter);
        }

        /// <summary>
        /// Elenca sezioni e voci nell'ordine di apparizione nel file
        /// (section == null -> sezioni, altrimenti voci della sezione).
        /// Non tocca il file.
        /// </summary>
        private string[] _ScanFile(string section)
        {
            var result = new List<string>();

            var filePath = _checkPathTooLong(path);
            try
            {
                if (!File.Exists(filePath)) { return result.ToArray(); }

                using (var source = new FileStream(filePath, FileMode.Open, FileAccess.Read, SHARE_ALL))
                using (var reader = new StreamReader(source, Utf16LeWithBom, true))
                {
                    var inSection = false;
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        var trimmed = line.Trim();
                        if (_IsSectionHeader(trimmed))
                        {
                            var current = trimmed.Substring(1, trimmed.Length - 2).Trim();
                            if (section == null)
                            {
                                result.Add(current);
                            }
                            else
                            {
                                if (inSection) { break; }                             //sezione completata
                                inSection = string.Equals(current, section, StringComparison.OrdinalIgnoreCase);
                            }
                            continue;
                        }

                        if (section == null || !inSection) { continue; }

                        //Una voce per riga: deve iniziare per KEY=, altrimenti è una riga qualsiasi (commento)
                        var idx = trimmed.IndexOf('=');
                        if (idx > 0)
                        {
                            result.Add(trimmed.Substring(0, idx).Trim());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _Log("Scansione di " + (section == null ? "sezioni" : "[" + section + "]") + ": " + ex.Message);
            }
            return result.ToArray();
        }
        #endregion

        #region ===== SUPPORTO =====

        /// <summary>Indica se la riga (già trimmata) è un'intestazione di sezione.</summary>
        private static bool _IsSectionHeader(string trimmed)
        {
            return trimmed.Length >= 2 && trimmed[0] == '[' && trimmed[trimmed.Length - 1] == ']';
        }

        /// <summary>Chiave di una riga di voce; null per righe vuote, commenti o righe senza '='.</summary>
        private static string _KeyOf(string trimmed)
        {
            if (trimmed.Length == 0 || trimmed[0] == ';' || trimmed[0] == '#') { return null; }
            var idx = trimmed.IndexOf('=');
            return idx > 0 ? trimmed.Substring(0, idx).Trim() : null;
        }

        /// <summary>Cancella il file temporaneo, se esiste, ignorando gli errori.</summary>
        private static void _TryDelete(string p)
        {
            try { if (File.Exists(p)) File.Delete(p); }
            catch { }
        }
        #endregion
        #region ===== LOG =====
        /// <summary>
        /// Scrive un avviso sul file di log, ignorando gli errori.
        /// </summary>
        private void _Log(string message)
        {
            try
            {
                if (!string.IsNullOrEmpty(hw))
                {
                    File.AppendAllText(hw, DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss") + "\tWARNING\tIniFileStream: " + message
                                         + " (" + path + ")" + NEW_LINE,
                                       Encoding.Unicode);                              //UTF-16LE
                }
            }
            catch { }
        }

        private static readonly Encoding Utf16LeWithBom = new UnicodeEncoding(false, true);
        #endregion
    }
}
