/*
 * Stores per-project export settings (scene name, level of detail, sun inclusion) on a Revit
 * element through extensible storage. The schema is built once in the static constructor and
 * shared by both methods: the setter writes an entity inside its own transaction, and the getter
 * reads the entity back.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace ElteRo
{
	static class Attributes
	{
		static readonly Schema projectSchema;

		static Schema RegisterProjectSchema()
		{
			// Stored entities are found by this GUID, so data written under a different GUID is
			// not returned by GetSceneAttributes.
			SchemaBuilder builder = new SchemaBuilder(new System.Guid("57d10553-eeca-4f65-9afb-27c6e1d5c539"));
			builder.SetSchemaName("Fennorix_Project_v1");
			builder.SetDocumentation("Project attributes specific to Fennorix");
			builder.SetReadAccessLevel(AccessLevel.Public);
			builder.SetWriteAccessLevel(AccessLevel.Public);
			builder.AddSimpleField("SceneName", typeof(string)).SetDocumentation("Fennorix scene name");
			builder.AddSimpleField("LevelOfDetail", typeof(int)).SetDocumentation("Level of detail for the export");
			builder.AddSimpleField("IncludeSun", typeof(bool)).SetDocumentation("Include Revit Sun in the export");
			builder.AddSimpleField("IncludeLightsFromFixtures", typeof(bool)).SetDocumentation("Include lights from lighting fixtures in the export");
			return builder.Finish();
		}

		static Attributes()
		{
			projectSchema = RegisterProjectSchema();
		}

		/// <summary>
		/// Stores Fennorix scene properties into document storage element.
		/// </summary>
		public static void SetSceneAttributes(Document document, Element storeElement, string sceneName, int levelOfDetail, bool includeSun)
		{
			// With a null store element, nothing is written and no error is raised.
			if (storeElement != null)
			{
				Entity projectEntity = new Entity(projectSchema);
				projectEntity.Set("SceneName", sceneName);
				projectEntity.Set("LevelOfDetail", levelOfDetail);
				projectEntity.Set("IncludeSun", includeSun);
				// IncludeLightsFromFixtures is always written as true, and GetSceneAttributes does
				// not read it back.
				projectEntity.Set("IncludeLightsFromFixtures", true);
				using (Transaction transaction = new Transaction(document))
				{
					// If the transaction does not start, nothing is stored and the caller is not
					// told.
					if (transaction.Start("Set Fennorix scene properties") == TransactionStatus.Started)
					{
						storeElement.SetEntity(projectEntity);
						transaction.Commit();
					}
				}
			}
		}

		/// <summary>
		/// Returns true when attributes were found and initializes scene properties with their values.
		/// Returns false (and initializes properties with null) when attributes were not found.
		/// </summary>
		public static bool GetSceneAttributes(Element storeElement, out string sceneName, out int levelOfDetail, out bool includeSun)
		{
			// A null element gives a null entity, and an element without this schema's data gives
			// an invalid one. Both cases return false with null, 0 and false as the outputs.
			Entity projectEntity = storeElement?.GetEntity(projectSchema);
			if (projectEntity == null || !projectEntity.IsValid())
			{
				sceneName = null;
				levelOfDetail = 0;
				includeSun = false;
				return false;
			}
			sceneName = projectEntity.Get<string>("SceneName");
			levelOfDetail = projectEntity.Get<int>("LevelOfDetail");
			includeSun = projectEntity.Get<bool>("IncludeSun");
			return true;
		}
	}

}
