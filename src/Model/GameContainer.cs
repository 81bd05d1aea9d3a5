using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using Yarm.Stats;

namespace Yarm.Model
{
	[Serializable()]
	internal class GameContainer
	{
        private bool incomplete;

		private string name;

        public bool Incomplete { get { return incomplete; } set { incomplete = value; } }
	
		public string Name
		{
            get { return name; }
            set { name = value != null ? value.ToLower().Trim() : null; }
		}
		
		public List<GameComponent> Components
		{
            get { return components; }
            set { components = value; }
		}
		public void addComponent(GameComponent c){
		    // conviene salvare il parent per poter mantenere un riferimento inverso
		    c.Game = this;
		    components.Add(c);
		}

		private List<GameComponent> components = new List<GameComponent>();
		
		private Sha1Value sha1;
		
		public Sha1Value Sha1
		{
			get { return sha1; }
		}
		
		protected void SortComponents(){
		    // I ROM arrivano nell'ordine stabilito dal DAT
            // ma il DAT, anche se è ordinato per minime differenze, tende a tenere ordinati più o meno i rom per nome (come l'AlphaSort di windows explorer)
            components.Sort(ComponentCompare);
		    
		}

		public void ComputeSHA1()
		{
			// Computed once and cached, so components added or reordered afterwards do not change
			// Sha1.
			if (sha1 == null)
			{
                // Sorts the shared list in place, so Components keeps the sorted order afterwards.
                SortComponents();
                // Bisogna essere sicuri che la lista sia ordinata nella stessa maniera
                // altrimenti è possibile produrre sha1 diverse a parità di rom.
				SHA1CryptoServiceProvider sha1CSP = new SHA1CryptoServiceProvider();
				sha1CSP.Initialize();
			    byte[] dummy = new byte[0];
			    int numberOfRoms = 0;
			    foreach (var component in components)
			    {
			        // clones wouldn't be considered since they have no SHA1 value assigned.
			        if (component is Rom && (component as Rom).Clone)
			            // Saltiamo completamente il componente... il clone non ha informazioni aggiuntive; se il parent non c'è anche lui risulterà marcato come dissimile.
                        continue;
                    // Name and hash are joined without a separator, so both feed the fingerprint
                    // and renaming a ROM changes it.
                    dummy = System.Text.Encoding.UTF8.GetBytes(component.Name+component.Sha1.ToString());
			        sha1CSP.TransformBlock(dummy, 0, dummy.Length , dummy,0);
			        numberOfRoms++;
			    }
			    
			    // Zero-length final call closes the hash; dummy serves only as a valid buffer.
			    // With no components, or only clones, the result is the SHA-1 of empty input.
			    sha1CSP.TransformFinalBlock(dummy, 0, 0);

			    string shaResult = BitConverter.ToString(sha1CSP.Hash).Replace("-", "");
			    sha1CSP.Dispose();

				sha1 = Sha1Value.fromString(shaResult);
				
				if(numberOfRoms==0 && components.Count>0)
				    Logger.Singleton.Log("Pure clone (all roms belongs to parent): "+ Name+" "+GetType().Name);
				else if(components.Count==0)
				    Logger.Singleton.Log("Empty game: "+ Name+" "+GetType().Name);
			}
			
		}

	    private int ComponentCompare(GameComponent gc1, GameComponent gc2)
	    {
            // Ordering uses the current culture's string comparison.
            return gc1.Name.CompareTo(gc2.Name);
	    }
	}
}
