/*
 * Turns a spring-man enemy into Peter. On Start it spawns the Peter prefab as a child of the
 * enemy, swaps in the laugh clips, hides the original renderers and shows the prefab's. Each frame
 * it plays the hit clip while the enemy chases and stops the sound when the enemy has not moved.
 */
using UnityEngine;



namespace PeterHead.Patchers
{
    internal class PeterController : MonoBehaviour
    {
        /// <summary>
        /// This field is static, so every controller shares it and the last one to start overwrites
        /// it. EnablePeter reads it right after Start assigns it.
        /// </summary>
        private static GameObject Peter;
		private SpringManAI SpringAI   {get; set;}

        private Vector3 prevPosition { get; set; }
		
		private void LoadAudio()
        {
            SpringAI.springNoises = new AudioClip[] { PeterHeadBase.Laugh0, PeterHeadBase.Laugh1, PeterHeadBase.Laugh2 };
            PeterHeadBase.mls.LogInfo("Audio Replaced");
        }
		
		private void HideSpringModel()
		{
			Renderer[] rendList;
			try
			{
                PeterHeadBase.mls.LogInfo("Attempting to find spring man mesh");
                // Logs each child's name to help diagnose a failed lookup below.
                for(int i = 0;i < SpringAI.transform.childCount;i++)
                {
                    PeterHeadBase.mls.LogInfo("Index: " + i.ToString() + " Name: " + SpringAI.transform.GetChild(i).name);
                }
				
				// If there is no child with this name, Find returns null. The call on it then
				// throws, and the catch logs the error.
				rendList = SpringAI.transform.Find("SpringManModel").GetComponentsInChildren<Renderer>();
				for (int i = 0; i < rendList.Length; i++)
				{
					rendList[i].enabled = false;
				}
				PeterHeadBase.mls.LogInfo("Spring Man Hidden");
			}
			catch(System.Exception e)
			{
                PeterHeadBase.mls.LogError("Failed to find Spring Man Model: " + e.Message);
			}
		}
		
		private void EnablePeter()
		{
			MeshRenderer[] rendList;
            try
			{
                 rendList = Peter.GetComponentsInChildren<MeshRenderer>();
				for(int i = 0;i < rendList.Length;i++)
				{
                    rendList[i].enabled = true;
                }
				PeterHeadBase.mls.LogInfo("Peter Enabled");
			}
			catch(System.Exception e)
			{
				PeterHeadBase.mls.LogError("Failed to find Peter Model: " + e.Message);
			}
        }

        void Start()
        {
            PeterHeadBase.mls.LogInfo("Peter Started");
			// This must come first because every later step reads SpringAI.
			SpringAI = GetComponent<SpringManAI>();
			Peter = GameObject.Instantiate(PeterHeadBase.PeterPrefab, SpringAI.transform.position, Quaternion.identity, SpringAI.transform);
			
			LoadAudio();
			
			HideSpringModel();
			
			EnablePeter();
        }

        void Update()
        {
            if (SpringAI.movingTowardsTargetPlayer && !SpringAI.creatureSFX.isPlaying)
            {
                SpringAI.creatureSFX.clip = PeterHeadBase.Hit;
                SpringAI.creatureSFX.Play();
            }

            // An unchanged position since the last frame means the enemy stood still, so its sound
            // is cut. On the first frame, prevPosition still holds the default zero vector.
            if (SpringAI.creatureSFX.isPlaying && prevPosition == this.transform.position)
            {
                SpringAI.creatureSFX.Stop();
            }

            prevPosition = this.transform.position;
        }

    }
}
