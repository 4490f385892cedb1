/*
 * Gets a template's text by id, first from the cache shared with ATemplatePush and otherwise from
 * the server. Templates fetched from the server are added to that cache.
 */
using MongoDB.Bson;
using GallaRio.Comms;
using BCommon;
using MelvaVex.Proxy;

namespace MelvaVex.Proxy
{
    class ATemplatePull : ABase
    {

        public string project;
        public string templateId;
        public string template;

        public ATemplatePull(string _project, string _templateId)
        {
            project = _project;
            templateId = _templateId;
        }


        public override ABase Execute()
        {
            template = ATemplatePush.GetFromTemplateCache(templateId);

            // A cache hit returns without contacting the server.
            if (template != null)
            {
                success = true;
                return this;
            }

            request = new BsonDocument { { "method", "TemplatePull" }, { "templateId", templateId } , {"project", project } };

            if (PostToServer())
            {
                if (BMongoTools.GetBooleanOrFalse(response, "pulled"))
                {
                    template = response["template"].AsString;
                    success = true;

                    // An empty template still counts as pulled but is not cached, so the next pull
                    // asks the server again.
                    if (template != "")
                    {
                        ATemplatePush.AddToTemplateCache(templateId, template);
                    }
                }
            }
            return this;
        }
    }
}
