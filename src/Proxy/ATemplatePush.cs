/*
 * Pushes a template's text to the server and keeps a process-wide cache of template texts by id,
 * which ATemplatePull also reads. Every cache operation takes the same mutex, so additions,
 * lookups, removals and flushes from different threads do not interleave. A push the server
 * confirms also replaces the cached entry for that id.
 */
using System;
using MongoDB.Bson;
using GallaRio.Comms;
using BCommon;
using System.Collections.Generic;
using MelvaVex.Proxy;
using System.Threading;

namespace MelvaVex.Proxy
{

    class ATemplatePush : ABase
    {
        public string project;
        public string templateId;
        public string template;

        public class TemplateCacheEntry
        {
            public string id;
            public string template;
        }

        /// <summary>
        /// Holds at most one entry per id as long as entries are added only through
        /// AddToTemplateCache, which removes old entries before adding.
        /// </summary>
        public static List<TemplateCacheEntry> templateCache = new List<TemplateCacheEntry>();

        /// <summary>
        /// Removes the first entry whose id appears anywhere inside path, so a path that contains
        /// the id matches; for example, id abc matches path /t/abc.json. A null path removes
        /// nothing.
        /// </summary>
        internal static void RemoveFromTemplateCache(string path)
        {
            tcache.WaitOne();
            try
            {
                if (path != null)
                {
                    foreach (var e in templateCache)
                    {
                        if (path.Contains(e.id))
                        {
                            // The break right after Remove is needed, because continuing a foreach
                            // over a changed list throws.
                            templateCache.Remove(e);
                            break;
                        }
                    }
                }
            }
            finally
            {
                tcache.ReleaseMutex();
            }
        }

        /// <summary>
        /// Static initialisation runs before any static method, so this lock exists even though it
        /// is declared after its first use.
        /// </summary>
        private static Mutex tcache = new Mutex();

        public static void AddToTemplateCache(string templateId, string template)
        {
            tcache.WaitOne();
            try
            {
                // Removes every existing entry with this id, one per pass, starting the scan again
                // after each removal because the list cannot change during a foreach. The loop
                // ends on the first pass that finds none.
                while (templateCache.Count > 0)
                {
                    bool g = false;
                    foreach (var e in templateCache)
                    {
                        if (e.id == templateId)
                        {
                            g = true;
                            templateCache.Remove(e);
                            break;
                        }
                    }
                    if (!g)
                        break;
                }

                TemplateCacheEntry entry = new TemplateCacheEntry();
                entry.id = templateId;
                entry.template = template;
                templateCache.Add(entry);
            }
            finally
            {
                tcache.ReleaseMutex();
            }
        }

        /// <summary>
        /// Returns the text of the first entry with this id, or null when the id is not cached.
        /// </summary>
        public static string GetFromTemplateCache(string templateId)
        {
            tcache.WaitOne();
            try
            {

                foreach (var e in templateCache)
                {
                    if (e.id == templateId)
                    {
                        return e.template;
                    }
                }

                return null;
            }
            finally
            {
                tcache.ReleaseMutex();
            }
        }

        public static void FlushTemplateCache()
        {
            tcache.WaitOne();
            try
            {
                templateCache.Clear();
            }
            finally
            {
                tcache.ReleaseMutex();
            }
        }

        public ATemplatePush(string _project, string _templateId, string _template)
        {
            project = _project;
            templateId = _templateId;
            template = _template;
           
        }

        public override ABase Execute()
        {
            request = new BsonDocument { { "method", "TemplatePush" }, { "templateId", templateId }, { "template", template } , {"project", project } };

            // The cache is updated only after the server reports pushed, so a failed push leaves
            // any older cached text in place.
            if (PostToServer())
            {
                if (BMongoTools.GetBooleanOrFalse(response, "pushed"))
                {
                    success = true;
                    AddToTemplateCache(templateId, template);
                }
            }
            return this;
        }
    }
}
