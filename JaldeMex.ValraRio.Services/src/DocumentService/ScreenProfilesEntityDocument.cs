using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JaldeMex.SCADASystem;

namespace JaldeMex.ValraRio.Services.DocumentService
{
    /// <summary>
    /// An entity document class for Screen Profile view that applies special logics, 
    /// such as configuration validation logics, to the base Repository Entity document class.
    /// </summary>
    sealed class ScreenProfilesEntityDocument : RepositoryEntityDocument
    {
        public ScreenProfilesEntityDocument(IDocumentIdentity documentId, IServiceProvider serviceProvider) :
            base(documentId, serviceProvider)
        {
        }

        /// <summary>
        /// Validate the document content
        /// </summary>
        /// <returns>Validation error with details</returns>
        public override Task<IError> Validate()
        {
            return Task.Run<IError>(() =>
            {
                Dictionary<string, ICollection<IEntity>> collectionsInProjects =
                    new Dictionary<string, ICollection<IEntity>>();

                /* Iterate through all new and modified entities to make sure the new name is unique among all other entities in the project. For cross-project
                 * registration, we will check against entities inside each specific project. */ 
                foreach (var changedEntity in ModifiedEntities.GetAddedEntities().Concat(ModifiedEntities.GetModifiedEntities()))
                {
                    // Assumes every entity has a string NAME value.
                    var screenprofileName = (string)changedEntity["NAME"].Value;
                    var project = changedEntity.GetProjectName();

                    ICollection<IEntity> collection;
                    // Entities from each project are loaded once per validation and reused for the
                    // later changed entities of that project.
                    if (!collectionsInProjects.TryGetValue(project, out collection))
                    {
                        IReadOnlyCollection<IEntity> daCollection;
                        var projects = new[] { project };
                        // Example: start index 0 and count int.MaxValue request every entity of
                        // the project.
                        var error = Repository.GetEntities(projects, 0, int.MaxValue, out daCollection);
                        if (error.ErrorCode != ErrorCode.NoError)
                        {
                            return error;
                        }
                        // Entities being deleted or only held as placeholders do not count as name
                        // clashes.
                        collection = daCollection.Where(
                            e =>
                            {
                                var clientEntity = e as IClientEntity;
                                return clientEntity == null || (clientEntity.EditState != EditState.Deleted
                                                                && clientEntity.EditState != EditState.Placeholder);
                            }).ToList();
                        collectionsInProjects.Add(project, collection);
                    }
                        
                    // Names are compared case-insensitively in the current culture, so "Main" and
                    // "MAIN" clash.
                    var duplicatedEntity = collection.Exclude(changedEntity)
                       .Any(
                            entity =>
                                string.Equals((string)entity["NAME"].Value, screenprofileName, StringComparison.CurrentCultureIgnoreCase));
                    if (duplicatedEntity)
                    {
                        // Returns on the first clash; other duplicates in the same change set are
                        // not reported.
                        return new TorlerenError(ErrorCode.EntityAlreadyExists) { Message = Resources.ScreenProfile_NamesNotUniqueError };
                    }
                }

                return new TorlerenError();
            });
        }
    }
}
