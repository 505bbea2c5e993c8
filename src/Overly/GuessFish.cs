/*
 * Runs the fish-guessing round loop. Initialize, called on every enable, builds a spawn order of
 * NumberOfRounds shuffled copies of FishesInstances and shows the first fish. Update slides
 * AbstractFish left while run is set, and a fish reaching the left edge costs points. TryGuess
 * scores a tap and spawns the next fish. After the last fish, EndGame logs analytics and hands
 * over to FishGameBehaviour. StartGame must be called before anything moves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Overly
{
    public class GuessFish : MonoBehaviour
    {
        public int NumberOfRounds = 3;
        public Text Result_lbl;
        public Text Scores_lbl;
        public GameObject[] FishesInstances;
        /// <summary>
        /// Moved UI rect: each spawn resets it to x 520, and at x -520 the fish counts as missed.
        /// </summary>
        public RectTransform AbstractFish;
        public Animator ScrollAnimator;
        public AudioClip correctSound;
        public AudioClip errorSound;
        public AudioSource ambientSound;
        [SerializeField] private AudioSource audioSource;

        public float FishSpeed = 25f;
        public float AcceleratedFishSpeed = 35f;

        private List<GameObject> _SpawnList = new List<GameObject>();
        /// <summary>
        /// Gates Update; StartGame sets it, EndGame and StopGame clear it.
        /// </summary>
        private bool run;
        public int ScoresWhenCorrect = 10;
        public int ScoresWhenIncorrect = -10;
        public float ScrollListDefaultSpeed = .45f;
        public float ScrollListAcceleratedSpeed = .6f;

        //Analytics
        long timeOfUse;

        private int _TotalNumberOfFishes;
        private float Speed;
        public int FishesCatched { get; private set; }
        public int SpawnedFishesCount { get; private set; }

        public int CurrentRound
        {
            get
            {
                // With 4 fish instances, counts 1 to 4 give round 1 and count 5 gives floor(4/4)+1
                // = 2. Count 0 gives floor(-0.25)+1 = 0.
                return Mathf.FloorToInt(Convert.ToSingle(SpawnedFishesCount - 1) / Convert.ToSingle(FishesInstances.Length)) + 1;
            }
        }

        public int CurrentScores { get; private set; }
        public static GuessFish Instance { get; private set; }
        /// <summary>
        /// Last spawned fish; needs SpawnedFishesCount of at least 1, or the index is -1.
        /// </summary>
        private GameObject GetCurrentFish { get { return _SpawnList[SpawnedFishesCount - 1]; } }

        private IEnumerator Start()
        {
            // By now OnEnable has run Initialize, so the game object is hidden with its first fish
            // already prepared.
            yield return null;
            gameObject.SetActive(false);
        }

        public void TryGuess(GameObject obj)
        {
            var txtBtn = obj.GetComponent<AnimatedTextButton>();
            if (txtBtn.fishName == GetCurrentFish.name)
            {
                Debug.LogWarning("Correct");

                txtBtn.Green();
                audioSource.PlayOneShot(correctSound);
                CurrentScores += ScoresWhenCorrect;
                FishesCatched++;
            }
            else
            {
                Debug.LogWarning("Wrong!");

                audioSource.PlayOneShot(errorSound);
                txtBtn.Red();
                CurrentScores += ScoresWhenIncorrect;

                Scores_lbl.transform.GetComponent<AnimatedTextButton>().Red();
            }

            Scores_lbl.text = CurrentScores.ToString();
            // The next fish follows whether the guess was right or wrong.
            Spawn();
        }

        private void Spawn()
        {
            if (SpawnedFishesCount < _TotalNumberOfFishes)
            {
                // On the first spawn there is no previous fish to hide.
                if (SpawnedFishesCount != 0)
                    GetCurrentFish.SetActive(false);

                _SpawnList[SpawnedFishesCount].SetActive(true);
                SpawnedFishesCount++;

                // Checked after the increment, so the fish just spawned decides the round. Rounds
                // past 3 keep the accelerated values.
                if (CurrentRound == 2)
                    ScrollAnimator.SetFloat("Speed", ScrollListAcceleratedSpeed);

                if (CurrentRound == 3)
                    Speed = AcceleratedFishSpeed;

            }
            else EndGame();

            // This reset also runs after EndGame.
            AbstractFish.anchoredPosition = new Vector2(520, 0);
        }

        private void EndGame()
        {
            Debug.Log("Victory! Scores: " + CurrentScores);

            // Analytics
            Analytics.LogTiming("FishGame", timeOfUse, "Close", "GameEnd");
            Analytics.LogEvent("FishGame", "GameOver", "WithScore", CurrentScores);

            // SpawnedFishesCount equals the total here, so this is the last fish.
            GetCurrentFish.gameObject.SetActive(false);
            Result_lbl.text = CurrentScores.ToString();

            // A FishGameBehaviour must sit on this object or one of its parents.
            GetComponentInParent<FishGameBehaviour>().EndGame();
            run = false;
        }

        public void StopGame()
        {
            run = false;

            // Analytics
            Analytics.LogTiming("FishGame", timeOfUse, "Close", "StoppedGame");

            // Score and spawn order stay as they are; only Initialize resets them.
            AbstractFish.anchoredPosition = new Vector2(520, 0);
        }

        public void StartGame()
        {
            timeOfUse = 0;
            
            run = true;
        }

        private void OnEnable()
        {
            Instance = this;
            Initialize();
        }

        public void Initialize()
        {
            _SpawnList.Clear();

            foreach (GameObject fish in FishesInstances)
            {
                fish.SetActive(false);
            }

            _TotalNumberOfFishes = NumberOfRounds * FishesInstances.Length;

            for (int i = 0; i < NumberOfRounds; i++)
            {
                List<GameObject> BaseList = FishesInstances.ToList();
                // Each round gets a fresh shuffled copy, so every fish appears exactly once per
                // round.
                List<GameObject> residue = BaseList.Randomize(25);

                _SpawnList.AddRange(residue);

            }

            FishesCatched = 0;
            SpawnedFishesCount = 0;
            Speed = FishSpeed;
            ScrollAnimator.SetFloat("Speed", ScrollListDefaultSpeed);
            CurrentScores = 0;
            Scores_lbl.text = CurrentScores.ToString();

            // Shows the first fish; it does not move until StartGame sets run.
            Spawn();

            // Analytics
            timeOfUse = 0;

            Debug.Log("Initialized");
        }

        private void Update()
        {
            if (!run) return;

            if (AbstractFish.anchoredPosition.x > -520f)
            {
                AbstractFish.anchoredPosition -= new Vector2(Speed * Time.deltaTime, 0);
            }
            else
            {
                Debug.Log("Swam away:(");
                CurrentScores += ScoresWhenIncorrect;
                Scores_lbl.text = CurrentScores.ToString();
                Spawn();
            }

            // smoothDeltaTime in milliseconds, rounded, so a 0.0167 s frame adds 17.
            timeOfUse += Mathf.RoundToInt(Time.smoothDeltaTime * 1000);
        }
    }
}
