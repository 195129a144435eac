/*
 * Exercises the SharePoint write operations of GraphManager against one site and prints a pass or
 * fail summary to the console. Run first makes sure a log file is set, then runs the list test and
 * then the page test. Each test sits in its own try/catch, so an exception in one marks it failed
 * without skipping the other. Both tests create an object with a timestamped name, edit it, read
 * it back through GraphManager and compare one value, returning false at the first step that
 * fails. GetField reads list item columns out of the AdditionalData dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dorletia.OnedriveModule;
using Microsoft.Graph.Models;

namespace Dorletia
{
    /// <summary>
    /// Smoke test di scrittura SharePoint.
    /// Vuole ricevere come parametri la <see cref="GraphManager"/> autenticata e il
    /// siteID (ottenuti dall'esterno); su di questi esegue:
    ///   1) creazione + edit + verifica di una lista con una colonna custom (Test 1);
    ///   2) creazione + edit + verifica di una pagina (Test 2);
    /// ed emette l'esito su console per capire se ogni writer funziona davvero
    /// quando chiamato dal contesto del backup.
    /// </summary>
    public class SharePointSmokeTestStep
    {
        /// <summary>
        /// Entry point esplicito del test (invocato dal chiamante una volta sola, con una sessione gia' pronta).
        /// </summary>
        public void Run(GraphManager graphManager, string siteID)
        {
            // Runs before both tests, whose failure messages point to the log for the Graph
            // details.
            EnsureLoggingEnabled();

            // Declared outside the try so the catch can assign false and the summary can still
            // read it.
            bool listOk;
            try
            {
                // An exception here is reduced to its Message and marks the list test as failed;
                // the page test still runs afterwards.
                listOk = Test_create__and_edit_list(graphManager, siteID);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[LISTA] ECCEZIONE NON GESTITA: " + ex.Message);
                listOk = false;
            }

            bool pageOk;
            try
            {
                pageOk = Test_create__and_edit_page(graphManager, siteID);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[PAGINA] ECCEZIONE NON GESTITA: " + ex.Message);
                pageOk = false;
            }

            Console.WriteLine();
            Console.WriteLine("========== RISULTATO SMOKE TEST ==========");
            // Both results are printed only after both tests have finished, whatever the outcome
            // of each.
            Console.WriteLine("Lista  (create + edit + verify): " + (listOk ? "OK" : "FALLITO"));
            Console.WriteLine("Pagina (create + edit + verify): " + (pageOk ? "OK" : "FALLITO"));
            Console.WriteLine("===========================================");
        }

        /// <summary>
        /// Se il logging non e' stato ancora attivato, imposta un log file dedicato
        /// allo smoke test nella cartella temporanea.
        /// </summary>
        private void EnsureLoggingEnabled()
        {
            // A path that is already set is left as it is, and only a missing or empty one is
            // replaced.
            if (string.IsNullOrEmpty(SingleTaskManager.logFilePath))
            {
                // The file name carries a timestamp down to the second, so runs started in
                // different seconds write to separate files in the temp folder.
                SingleTaskManager.logFilePath = Path.Combine(
                    Path.GetTempPath(),
                    $"SharePointSmokeTest_{DateTime.Now:yyyyMMdd_HHmmss}.log"
                );

                Console.WriteLine($"[SETUP] Logging non configurato: uso {SingleTaskManager.logFilePath}");
            }

        }

        /// <summary>
        /// Test 1: crea una lista custom, aggiunge una colonna, crea un item valorizzando
        /// quella colonna, fa l'edit dell'item e ne rilegge il valore per verifica.
        /// </summary>
        private bool Test_create__and_edit_list(GraphManager graph, string siteID)
        {
            // The timestamp keeps repeated runs from clashing with lists left by earlier runs;
            // Next(1000, 9999) gives a column suffix from 1000 to 9998 for the same reason.
            string listName = $"Test_List_{DateTime.Now:dd_MM_yyyy_HH_mm_ss}";
            string customFieldName = $"TestCol{new Random().Next(1000, 9999)}";
            string initialValue = "Valore iniziale";
            string updatedValue = "Valore aggiornato";

            // 1) Creazione della lista.
            var newList = new List
            {
                DisplayName = listName,
                ListProp = new ListInfo { Template = "genericList" }
            };

            // Called with null in the second argument; the Id of the returned list is what every
            // later call in this test targets.
            var createdList = graph.CreateOrEditSiteList(siteID, null, newList);
            // A null list or a blank Id both count as a failed creation.
            if (createdList == null || string.IsNullOrWhiteSpace(createdList.Id))
            {
                Console.WriteLine($"[LISTA] NOT OK - creazione fallita per '{listName}'.");
                return false;
            }
            string listId = createdList.Id;
            Console.WriteLine($"[LISTA] OK - creata '{listName}' (Id={listId})");

            // 2) Creazione colonna custom.
            var columnDefinition = new ColumnDefinition
            {
                Description = $"test {customFieldName}",
                EnforceUniqueValues = false,
                Hidden = false,
                Indexed = false,
                Name = customFieldName,
                Text = new TextColumn
                {
                    AllowMultipleLines = false,
                    AppendChangesToExistingText = false,
                    LinesForEditing = 0,
                    MaxLength = 255
                },

            };

            // The column has to exist before the item is written, because the item sets a value
            // under this column's Name.
            bool columnCreated = graph.CreateOrEditListColumn(siteID, listId, columnDefinition);
            Console.WriteLine(columnCreated
                ? $"[LISTA] OK - colonna '{customFieldName}' creata"
                : $"[LISTA] NOT OK - colonna '{customFieldName}' non creata (vedi log per il dettaglio Graph)");
            if (!columnCreated)
            {
                return false;
            }

            // 3) Creazione item valorizzando la colonna custom.
            var newItem = new ListItem
            {
                Fields = new FieldValueSet
                {
                    AdditionalData = new Dictionary<string, object>
                    {
                        { "Title", "Smoke item" },
                        { customFieldName, initialValue }
                    }
                }
            };

            // The item is sent without an Id; the edit below differs by carrying the Id found when
            // reading the list back.
            if (!graph.CreateOrEditListItem(siteID, listId, newItem))
            {
                Console.WriteLine("[LISTA] NOT OK - creazione item fallita.");
                return false;
            }
            Console.WriteLine("[LISTA] OK - item creato.");

            // The create call returns only a bool, so the new item is found again by its Title; if
            // several items are titled Smoke item, the first one returned is used.
            var createdItem = graph.GetSiteListItems(siteID, listId)
                .FirstOrDefault(i => string.Equals(GetField(i, "Title")?.ToString(), "Smoke item", StringComparison.Ordinal));

            if (createdItem == null)
            {
                Console.WriteLine("[LISTA] NOT OK - verifica: item appena creato non trovato in lettura.");
                return false;
            }

            // 4) Edit dell'item.
            var itemToUpdate = new ListItem
            {
                Id = createdItem.Id,
                Fields = new FieldValueSet
                {
                    AdditionalData = new Dictionary<string, object>
                    {
                        { "Title", "Smoke item updated" },
                        { customFieldName, updatedValue }
                    }
                }
            };

            // Both the Title and the custom column change, but only the custom column is checked
            // afterwards.
            if (!graph.CreateOrEditListItem(siteID, listId, itemToUpdate))
            {
                Console.WriteLine("[LISTA] NOT OK - edit item fallito.");
                return false;
            }
            Console.WriteLine("[LISTA] OK - edit item inviato.");

            // 5) Verifica: rilegge l'item e confronta il valore della colonna custom.
            var refreshed = graph.GetSiteListItems(siteID, listId)
                .FirstOrDefault(i => i.Id == createdItem.Id);

            // If the item is no longer found, GetField returns null, the comparison fails, and the
            // found value prints as empty.
            object actual = GetField(refreshed, customFieldName);
            // Ordinal comparison, so any difference in case or spacing counts as a failure.
            if (!string.Equals(actual?.ToString(), updatedValue, StringComparison.Ordinal))
            {
                Console.WriteLine($"[LISTA] NOT OK - verifica: atteso '{updatedValue}', trovato '{actual}'.");
                return false;
            }
            Console.WriteLine($"[LISTA] OK - verifica: campo custom confermato '{actual}'.");

            return true;
        }

        /// <summary>
        /// Test 2: crea una pagina SitePage, ne fa l'edit (cambio del Title) e rilegge la pagina
        /// per verificare che il cambiamento sia stato applicato.
        /// </summary>
        private bool Test_create__and_edit_page(GraphManager graph, string siteID)
        {
            // The .aspx name carries a timestamp so each run makes a distinct page, while the
            // Title stays fixed.
            string pageName = $"Test_Page_{DateTime.Now:dd_MM_yyyy_HH_mm_ss}.aspx";
            string pageTitle = $"Test Page";
            string updatedTitle = $"{pageTitle} Updated";

            // The creation request carries the OData type and a pageLayout of article in
            // AdditionalData; the update request below does not send pageLayout.
            var newPage = new SitePage
            {
                OdataType = "#microsoft.graph.sitePage",
                Name = pageName,
                Title = pageTitle,
                AdditionalData = new Dictionary<string, object>
                {
                    { "pageLayout", "article" }
                }
            };

            var createdPage = graph.CreateOrEditSitePage(siteID, newPage);
            if (createdPage == null || string.IsNullOrWhiteSpace(createdPage.Id))
            {
                Console.WriteLine($"[PAGINA] NOT OK - creazione fallita per '{pageName}' (vedi log per il dettaglio Graph).");
                return false;
            }
            Console.WriteLine($"[PAGINA] OK - creata '{pageName}' (Id={createdPage.Id})");

            // The update reuses the created Id and falls back to the local pageName when the
            // server returned no Name.
            var pageToUpdate = new SitePage
            {
                OdataType = "#microsoft.graph.sitePage",
                Id = createdPage.Id,
                Name = createdPage.Name ?? pageName,
                Title = updatedTitle
            };

            var updatedPage = graph.CreateOrEditSitePage(siteID, pageToUpdate);
            // Only a null result fails the edit; unlike creation, the Id of the returned page is
            // not checked.
            if (updatedPage == null)
            {
                Console.WriteLine($"[PAGINA] NOT OK - edit fallito per '{pageName}'.");
                return false;
            }
            Console.WriteLine($"[PAGINA] OK - edit inviato, nuovo titolo richiesto: '{updatedTitle}'.");

            // Result blocks until GetSitePages finishes, and the page is then matched by the Id
            // returned at creation.
            var refreshed = graph.GetSitePages(siteID).Result
                .FirstOrDefault(p => p.Id == createdPage.Id);

            if (refreshed == null)
            {
                Console.WriteLine($"[PAGINA] NOT OK - verifica: '{pageName}' non trovata in lettura dopo l'edit.");
                return false;
            }

            // Ordinal comparison of the Title that was read back; a null Title fails and prints as
            // empty.
            if (!string.Equals(refreshed.Title, updatedTitle, StringComparison.Ordinal))
            {
                Console.WriteLine($"[PAGINA] NOT OK - verifica: Title atteso '{updatedTitle}', trovato '{refreshed.Title}'.");
                return false;
            }
            Console.WriteLine($"[PAGINA] OK - verifica: Title confermato '{refreshed.Title}'.");

            return true;
        }

        /// <summary>
        /// Returns null when the item, its Fields, the AdditionalData or the key is missing;
        /// comparing with true turns the nullable result of the ?. chain into a plain bool.
        /// </summary>
        private static object GetField(ListItem item, string fieldName)
        {
            return item?.Fields?.AdditionalData?.TryGetValue(fieldName, out var value) == true
                ? value
                : null;
        }
    }
}
