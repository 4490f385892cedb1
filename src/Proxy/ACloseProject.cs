/*
 * Asks the server to close the named project. When the post succeeds and the response's 'closed'
 * flag is true, it clears UISystem.activeproject and sets success.
 */
using BCommon;
using System.Windows;
using System.Windows.Controls;

namespace MelvaVex.Proxy
{
    class ACloseProject : ABase
    {
        public string project;


        public ACloseProject(string _project) 
        {
            project = _project;
        }       
       

        public override ABase Execute()
        {
            // With a null project nothing is posted and the method returns at once.
            if (project == null)
                return this;

            request = new MongoDB.Bson.BsonDocument { { "method", "CloseProject" },
                 { "name", project },
            };
            

            if (PostToServer() && BMongoTools.GetBooleanOrFalse(response, "closed"))
            {
                // activeproject is cleared even when project names a project other than the active
                // one.
                UISystem.activeproject = null;
                success = true;

            }
            return this;
        }


    }
}
