using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.Windows.Forms;
using Selvoro.System.Collections;

namespace Selvoro.System.Database.Design
{
	/// <summary>
	/// This really ought to have been product specific - the project isn't so big
	/// that it's not worth refactoring it so that the general part, as well as
	/// the delivery system can be done as a separate library.
	/// September '02
	/// </summary>
	public abstract class DatabaseDesign
	{
		/// <summary>
		/// Both caches are built on first use and cleared by UpdateSchemaTo after a pass that
		/// changed something.
		/// </summary>
		private DataTable _dependancies = null; //cache
		private DatabaseDesignObjects _objects = null; // cache

		protected DatabaseDesign() {}
		protected abstract DatabaseDesignObjects ReadAllObjects();
		
		public abstract string Name {get;}
		public virtual DatabaseDesignObjects Objects
		{
			get
			{
				if(_objects == null)
					_objects = ReadAllObjects();
				return _objects;
			}
		}
		public bool DropOldObjects = true;

		/// <summary>
		/// Dependants are dropped first so the database accepts the drop of this object; the same
		/// dependant list is read again afterwards because the cached table is unchanged until
		/// RemoveObject runs.
		/// </summary>
		public virtual void DeleteObject(string objName)
		{
			// delete all objects which depend on this object recursively - necessary before we can delete it

			foreach(string depObjName in DependantObjects(objName))
				Objects[depObjName].RemoveDependancyOn(objName, true);
			
			// handle the original object:
			Objects[objName].DeleteFromDatabase();

			// stop all dependencies on this object - these are our children, not out dependencies

			foreach(string depObjName in DependantObjects(objName))
				RemoveObject(depObjName);
	
			RemoveObject(objName);

		}
		/// <summary>
		/// Only forgets the object in the caches; nothing is sent to the database.
		/// </summary>
		public void RemoveObject(string objName)
		{
			Objects.Remove(objName);
			
			// remove all references to the object

			DataRow[] rows = this.Dependancies.Select(
				String.Format("Object_Name='{0}' OR Dependant_Object_Name='{0}'", objName.Replace("'", "''")));
			
			foreach(DataRow row in rows)
				row.Delete();
		}

		public abstract void CreateNewObject(DatabaseDesignObject NewObject);

		public virtual void UpdateSchemaTo(DatabaseDesign newSchema)
		{
			// drop removed objects:
			// For each changed object	- if the old doesn't exist on the new - delete it;
			// if not: call old.UpdateTo(new)
			// if code was changed - go over all objects again since maybe now a previously failed createInDatabase will pass

			bool doAnotherLoop;
			// Caps the passes at four, so a create that keeps succeeding but never matches still
			// ends.
			int loop = 0;
			// Outdated objects that are kept, loaded now, so that one dropped on the way together
			// with an object it depends on is created again.
			ArrayList keptNames = new ArrayList();
			DatabaseDesignObjects keptObjects = new DatabaseDesignObjects();
			if(!this.DropOldObjects)
				foreach(string objName in GetObjectsInDependancyOrder())
					if(!newSchema.Objects.Contains(objName) && this.Objects[objName].Properties != null)
					{
						keptNames.Add(objName);
						keptObjects.Add(this.Objects[objName]);
					}

			do
			{
				doAnotherLoop = false;
				++loop;
				OnUpdateSchemaStarting(newSchema);
				// Both orders are rebuilt each pass because the caches were cleared after the
				// previous pass.
				ArrayList currentObjectsOrdered = GetObjectsInDependancyOrder();
				ArrayList newObjectsOrdered = newSchema.GetObjectsInDependancyOrder();

				// drop missing objects in reverse orderr:
				currentObjectsOrdered.Reverse();

				StringCollection objectsToUpdate = new StringCollection();

				if(this.DropOldObjects)
				{
					Console.WriteLine("\nDeleting old objects... \n");
					foreach(string objName in currentObjectsOrdered)
					{
						if(!newSchema.Objects.Contains(objName))
						{
							Console.WriteLine("Deleting outdated object: '{0}'...", objName);					
							this.DeleteObject(objName);
						}
					}
				}
			
				Console.WriteLine("\nComparing...\n");
				// New objects are visited in dependency order, so a missing object is created
				// after what it relies on.
				foreach(string objName in newObjectsOrdered)
				{
					if(this.Objects.Contains(objName))
					{
						if(!this.Objects[objName].Equals(newSchema.Objects[objName]))
							objectsToUpdate.Add(objName);
					}
					else
						objectsToUpdate.Add(objName);
				}
				foreach(string objName in keptNames)
					if(!this.Objects.Contains(objName))
						objectsToUpdate.Add(objName);

				// update changed and missing objects
				Console.WriteLine("\nUpdating objects... \n");
				foreach(string objName in objectsToUpdate)
				{
					// Retry reruns the same object; Ignore leaves it unchanged and moves on; Abort
					// rethrows and ends the whole update.
					while(true)
					{
						try
						{
							if(this.Objects.Contains(objName))
								this.Objects[objName].UpdateTo(newSchema.Objects[objName]);
							else if(newSchema.Objects.Contains(objName))
								this.CreateNewObject(newSchema.Objects[objName]);
							else
								this.CreateNewObject(keptObjects[objName]);
							// Any successful change schedules another pass, since a create that
							// failed earlier may now succeed.
							doAnotherLoop = true;
							break;
						}
						catch(Exception e)
						{
							switch(MessageBox.Show(e.Message, "SQL Expeditor", MessageBoxButtons.AbortRetryIgnore))
							{
								case DialogResult.Abort:
									throw e;
								case DialogResult.Retry:
									continue;
								default: // ignore
									break;
							}
							break;
						}
					}
				}

				// since the attached objects cache their properties, need to reset the object cache now
				// since the properties are no longer valid
				if(doAnotherLoop)
				{
					// Cached objects hold loaded properties, and the dependency table their
					// dependencies, that no longer match the database after changes.
					this._objects = null;
					newSchema._objects = null;
					this._dependancies = null;
					newSchema._dependancies = null;
				}
				OnUpdateSchemaCompleted(newSchema);

			} while(doAnotherLoop && loop < 4); // repeat until no change is detected

			Console.WriteLine("Upgrade of {0} completed.", Name);
		}

		protected virtual void OnUpdateSchemaCompleted(DatabaseDesign newSchema) {}
		protected virtual void OnUpdateSchemaStarting(DatabaseDesign newSchema) {}

		#region object dependency collection code
		/// <summary>
		/// Cache for dependancies
		/// </summary>
		public DataTable Dependancies
		{
			get
			{
				// Built from every object's DependsOn, so reading it loads all objects first.
				if(_dependancies == null) // lazy evaluation of the table only upon need, and then cached.
					CollectDependancyInformation();
				return _dependancies;
			}
		}
		/// <summary>
		/// Get an array of qualified object names of all objects which depend on
		/// this object
		/// </summary>
		/// <param name="qualifiedObjectName"></param>
		/// <returns></returns>
		public string[] DependantObjects(string qualifiedObjectName)
		{
			DataRow[] rows = this.Dependancies.Select(
				String.Format("Object_Name='{0}'", qualifiedObjectName.Replace("'", "''")));
			if(rows.Length == 0)
				return new string[0];

			string[] result = new string[rows.Length];
			for(int i=0;i<rows.Length;i++)
				result[i] = (string)rows[i]["Dependant_Object_Name"];

			return result;
		}
		/// <summary>
		/// Get an array of qualified object names of all objects on which
		/// this object depends
		/// </summary>
		/// <param name="qualifiedObjectName"></param>
		/// <returns></returns>
		public string[] DependsOnObjects(string qualifiedObjectName)
		{
			DataRow[] rows = this.Dependancies.Select(
				String.Format("Dependant_Object_Name='{0}'", qualifiedObjectName.Replace("'", "''")));
			if(rows.Length == 0)
				return new string[0];

			string[] result = new string[rows.Length];
			for(int i=0;i<rows.Length;i++)
				result[i] = (string)rows[i]["Object_Name"];

			return result;
		}
		private void CollectDependancyInformation()
		{
			// Each row means the dependant object relies on Object_Name.
			_dependancies = new DataTable();
			_dependancies.Columns.Add("Object_Name", Type.GetType("System.String"));
			_dependancies.Columns.Add("Dependant_Object_Name", Type.GetType("System.String"));
			// Foreach object on the database, get its list of dependencies and add it to the dependency table
			foreach(DatabaseDesignObject o in this.Objects.Values)
				foreach(string dependancyOn in o.DependsOn())
					this.Dependancies.Rows.Add(new object[] {dependancyOn, o.QualifiedName});
		}

		/// <summary>
		/// Cyclic dependencies cause an exception since they shouldn't exist (certainly in the design db)
		/// </summary>	
		public ArrayList GetObjectsInDependancyOrder()
		{
			ArrayList result = new ArrayList(this.Objects.Count);
			bool itemAdded;
			ArrayList objects = new ArrayList(this.Objects.Values);
			Console.Write("Loading objects from {0}... ", this.Name);
			// Sorting by Order makes lower-order objects come first among those ready in the same
			// pass.
			objects.Sort();
			do
			{
				itemAdded = false;
				foreach(DatabaseDesignObject o in objects)
				{
					if(result.Contains(o.QualifiedName))
						continue;

					bool hasDependancies = false;
					foreach(string objName in this.DependsOnObjects(o.QualifiedName))
					{
						// Names starting with "S." are treated as already present, so system-table
						// dependencies never block ordering.
						if(!result.Contains(objName) && !objName.StartsWith("S."))
						{
							hasDependancies = true;
							break;
						}
					}

					if(!hasDependancies)
					{
						result.Add(o.QualifiedName);
						itemAdded = true;
					}
				}
			}
			while(itemAdded == true);

			if(result.Count != this.Objects.Count)
			{
				DatabaseDesignObject checkObject = null;
				string dependantObjName = "";
				foreach(DatabaseDesignObject o in this.Objects.Values)
				{
					if(!result.Contains(o.QualifiedName))
					{
						checkObject = o;
						foreach(string objName in o.DependsOn())
							if(!result.Contains(objName))
							{
								dependantObjName = objName;
								break;
							}
						// An empty name means all its dependencies are placed, so the object could
						// not have been skipped except through a cycle.
						if(dependantObjName == "") // these objects cycle - eg: a references b and b references a
							throw new InvalidOperationException("Unexpected cyclic dependancy for object " + checkObject.QualifiedName);

						break;
					}
				}

				// Also reached when a dependency names an object not in this design, which can
				// never be placed.
				throw
					new InvalidOperationException(
					"Cyclic or invalid dependancies between database design objects has occurred. " +
					(checkObject == null? "" : "At least the following object was not added: " +
													checkObject.QualifiedName + ". The object depends on: " + dependantObjName));
			}
			Console.WriteLine("done.");
			return result;
		}
		
		#endregion dependency collection code
	}

	/// <summary>
	/// Base class for a database object that can be handled by the database design framework
	/// </summary>
	public abstract class DatabaseDesignObject : IComparable
	{
		private PropertyBag _properties = null;
		private string _name = "";
		private bool _loaded = false;
		private bool _loading = false;

		/// <summary>
		/// Load the object's properties from the database if it is attached
		/// </summary>
		public abstract void Load();

		/// <summary>
		/// True if this object is attached to a database
		/// If the object isn't attached - it cannot be loaded and its properties are invalid
		/// </summary>
		public abstract bool Attached {get;}		
		public abstract string TypeName {get;}
		public abstract void UpdateTo(DatabaseDesignObject newSchema);
		public abstract void CreateInDatabase(DatabaseDesign db);
		public abstract StringCollection DependsOn(); //names of objects I depend on
		public abstract void DeleteFromDatabase();
		public abstract void RemoveDependancyOn(string objName, bool isDeleteAction);

		public DatabaseDesignObject(){}
		
		#region Attached object functionality
		/// <summary>
		/// The first read builds and loads the bag; later reads reload only when not loaded and no
		/// load is in progress.
		/// </summary>
		public PropertyBag Properties
		{
			get
			{
				if(_properties == null)
					this.InitProperties();
				if(!this.Loaded && !this.Loading)
					this.Reload();
				return _properties;
			}
		}
		
		/// <summary>
		/// Implement in override to add properties in addition to the default 'Name' property
		/// </summary>
		protected virtual void AddProperties() {}

		protected void InitProperties()
		{
			// The loading flag stops Properties from calling Reload again while AddProperties
			// runs.
			_loading = true;
			this._properties = new PropertyBag();
			_properties.AddProperty("name", this._name);
			this.AddProperties();
			// Sealing after AddProperties fixes the set of names, so Load can only assign values.
			_properties.Seal();
			if(this.Attached)
				this.Reload();
			_loading = false;
		}

		public bool Loaded {get {return _loaded;}}
		public bool Loading {get {return _loading;}}
		public virtual int Order {get{return 0;}}

		/// <summary>
		/// Reloads the properties from the database
		/// </summary>
		/// 
		public void Reload()
		{
			if(this.Attached)
			{
				this._loaded = false;
				this._loading = true;
				// A failed load still ends loading, so the next read tries again.
				try
				{
					this.Load();
				}
				finally
				{
					this._loading = false;
				}
				this._loaded = true;
			}
			else
				throw new InvalidOperationException("Objects cannot be refreshed before attaching to a database");
		}
		public virtual bool HasData
		{
			get {return false;}
		}
		
		#endregion Attached object functionality
		public string Name {get {return _name;}set{_name = value;}}
		public virtual string XML {get {return null;}set{}}
		public string QualifiedName {get{return this.TypeName + "." + this.Name;}}
		#region equals()/CompareTo/GetHashCode
		/// <summary>
		/// Compares every property of this object against the other, which loads both from their
		/// databases when attached.
		/// </summary>
		public override bool Equals(object obj)
		{
			if(obj == null)
				return false;
			if(!(obj is DatabaseDesignObject))
				return false;
			DatabaseDesignObject other = (DatabaseDesignObject)obj;
			if(this.QualifiedName != other.QualifiedName)
				return false;
			foreach(DictionaryEntry de in this.Properties)
				if(!Object.Equals(de.Value, other.Properties[(string)de.Key]))
					return false;
			return true;
		}
		public virtual bool KeyDifference(DatabaseDesignObject other) // for comparison function - only check those on which sorting is based
		{
			if(other.QualifiedName != this.QualifiedName)
				return true;

			return false;
		}

		public override int GetHashCode()
		{
			return this.Properties.GetHashCode();
		}
		/// <summary>
		/// Orders only by Order; objects with equal Order compare as equal, and non-design objects
		/// compare equal to everything.
		/// </summary>
		public int CompareTo(object obj)
		{
			if(! (obj is DatabaseDesignObject))
				return 0;
			DatabaseDesignObject other = (DatabaseDesignObject)obj;
			int otherOrder = other.Order;
			if(this.Order < otherOrder)
				return -1;
			else if(this.Order > otherOrder)
				return 1;

			return 0;
		}
		
		#endregion equals()/CompareTo/GetHashCode
	}

	/// <summary>
	/// Hashtable of database objects
	/// </summary>
	public class DatabaseDesignObjects : DictionaryBase
	{
		public virtual DatabaseDesignObject this[string QualifiedName]
		{
			get {return (DatabaseDesignObject)this.Dictionary[QualifiedName];}
			set {this.Dictionary[QualifiedName] = value;}
		}
		/// <summary>
		/// Same ordering as DatabaseDesign.GetObjectsInDependancyOrder but reads DependsOn directly
		/// rather than the cached dependency table.
		/// </summary>
		public ArrayList GetObjectsInDependancyOrder()
		{
			ArrayList result = new ArrayList(this.Count);
			ArrayList objects = new ArrayList(this.Values);
			objects.Sort();
			bool itemAdded;
			do
			{
				itemAdded = false;
				foreach(DatabaseDesignObject o in objects)
				{
					if(result.Contains(o.QualifiedName))
						continue;

					bool hasDependancies = false;
					foreach(string objName in o.DependsOn())
					{
						if(!result.Contains(objName) && !objName.StartsWith("S."))
						{
							hasDependancies = true;
							break;
						}
					}

					if(!hasDependancies)
					{
						result.Add(o.QualifiedName);
						itemAdded = true;
					}
				}
			}
			while(itemAdded == true);

			if(result.Count != this.Count)
			{
				DatabaseDesignObject checkObject = null;
				string[] dependantObjNames = new string[0];

				foreach(DatabaseDesignObject o in this.Values)
				{
					if(!result.Contains(o.QualifiedName))
					{
						checkObject = o;
						dependantObjNames = new string[o.DependsOn().Count];
						o.DependsOn().CopyTo(dependantObjNames, 0);
						break;
					}
				}

				throw
					new InvalidOperationException(
					"Cyclic or invalid dependancies between database design objects has occurred. " +
					(checkObject == null? "" : "At least the following object was not added: " +
					checkObject.QualifiedName + ". The object depends on: " + String.Join(",", dependantObjNames)));
			}

			return result;
		}

		#region delegated collection members

		public ICollection Keys {get {return this.Dictionary.Keys;}}
		public ICollection Values {get {return this.Dictionary.Values;}}
		public void Add(DatabaseDesignObject value)
		{
			this.Dictionary.Add(value.QualifiedName, value);
		}
		public bool Contains(string qualifiedName)
		{
			return this.Dictionary.Contains(qualifiedName);
		}
		public bool Contains(DatabaseDesignObjects objects)
		{
			foreach(DatabaseDesignObject o in objects.Values)
				if(!this.Contains(o.QualifiedName))
					return false;

			return true;
		}
		public bool Contains(IList names)
		{
			foreach(string name in names)
				if(!this.Contains(name))
					return false;
			return true;
		}
		/// <summary>
		/// Tests if all the objects here are contained in the specified object names
		/// 'Contains' does it the other way - tests whether the specified names are contained in *this instance
		/// </summary>
		/// <param name="names"></param>
		/// <returns></returns>
		public bool IsContainedIn(IList names)
		{
			foreach(DatabaseDesignObject o in this.Values)
				if(!names.Contains(o.QualifiedName))
					return false;
			return true;
		}

		public void Remove(string QualifiedName) {this.Dictionary.Remove(QualifiedName);}

		#endregion delegated collection members
		#region overriden collection members
		
		protected override void OnInsert(object key, object value)
		{
			if(!(key is string))
				throw new ArgumentException("Key must be of type String.", "key");
			if(!(value is DatabaseDesignObject))
				throw new ArgumentException("Value must be of type DatabaseDesignObject.", "value");
		}
		
		protected override void OnRemove(object key, object value)
		{
			if(!(key is string))
				throw new ArgumentException("Key must be of type String.", "key");
			if(!(value is DatabaseDesignObject))
				throw new ArgumentException("Value must be of type DatabaseDesignObject.", "value");
		}
		
		protected override void OnSet(object key, object oldValue, object newValue)
		{
			if(!(key is string))
				throw new ArgumentException("Key must be of type String.", "key");
			if(!(newValue is DatabaseDesignObject))
				throw new ArgumentException("newValue must be of type DatabaseDesignObject.", "newValue");
		}
		
		protected override void OnValidate(object key, object value)
		{
			if(!(key is string))
				throw new ArgumentException("Key must be of type String.", "key");
			if(!(value is DatabaseDesignObject))
				throw new ArgumentException("Value must be of type DatabaseDesignObject.", "value");
		}
		#endregion overriden collection members
	}
}
