using UnityEngine;
using UnityEngine.Events;


/// <summary>
/// A train car that shows and hides itself once the train has travelled set distances, and reports
/// when those animations finish.
/// </summary>
public class HypeTrainCar : MonoBehaviour
{
    /// <summary>
    /// Used in the OnVisibilityChangedEvent to determine what the current visibility is.
    /// </summary>
    public enum Visibility
    {
        Visible,
        Hidden
    }
    public class VisibilityChangedEvent : UnityEvent<HypeTrainCar, Visibility> { }


    [SerializeField]
    private Animator m_animatorRoot;

    [SerializeField]
    private Animator m_animatorCar;

    [SerializeField]
    private Transform m_frontLoc;

    [SerializeField]
    private Transform m_backLoc;

    [SerializeField]
    protected HypeTrain2DCollisionHandler m_boxColliderContainer;

    [SerializeField]
    private MeshRenderer[] m_meshes = new MeshRenderer[0];

    private float m_distanceToStart;
    private float m_distanceToStop;
    private VisibilityChangedEvent m_onVisibilityChangedEvent = new VisibilityChangedEvent();
    private static readonly int s_animShowTag = Animator.StringToHash("Show");
    private static readonly int s_animHideTag = Animator.StringToHash("Hide");
    private static readonly int s_animWobbleTag = Animator.StringToHash("Wobble");

    protected MeshRenderer[] Meshes
    {
        get { return m_meshes; }
    }

    public Transform FrontLoc
    {
        get { return m_frontLoc; }
    }

    public Transform BackLoc
    {
        get { return m_backLoc; }
    }

    public VisibilityChangedEvent OnVisibilityChangedEvent
    {
        get { return m_onVisibilityChangedEvent; }
    }

    /// <summary>
    /// Distances are in the same units as the delta passed to UpdateCar; zero or negative means act
    /// immediately, so a car can be shown and hidden in the same call.
    /// </summary>
    public void Engage(float distanceToStart, float distanceToStop, int index)
    {
        m_distanceToStart = distanceToStart;
        m_distanceToStop = distanceToStop;

        if (m_distanceToStart <= 0)
        {
            Show();

            // Start the car wobbling with a different offset based on its index in the train. 
            // We want to spread them out so that they don't all line up together all the way through.
            float wobbleAnimLength = 5.0f;
            // Normalized start time is (index % 6) / 5, so indices 0 to 5 give 0, 0.2 ... 1.0 and
            // the pattern repeats every six cars; index 5 starts at the end of the clip.
            m_animatorCar.Play(s_animWobbleTag, 0, (index % (wobbleAnimLength + 1.0f)) / wobbleAnimLength);
        }

        if (m_distanceToStop <= 0)
        {
            Hide();
        }
    }

    /// <summary>
    /// A distance counts down only while positive, so each of Show and Hide fires at most once per
    /// Engage; later deltas leave the zeroed distance alone.
    /// </summary>
    public virtual void UpdateCar(float dt, float delta)
    {
        if (m_distanceToStart > 0.0f)
        {
            m_distanceToStart -= delta;
            if (m_distanceToStart <= 0.0f)
            {
                m_distanceToStart = 0.0f;
                Show();
            }
        }

        if (m_distanceToStop > 0.0f)
        {
            m_distanceToStop -= delta;
            if (m_distanceToStop <= 0.0f)
            {
                m_distanceToStop = 0.0f;
                Hide();
            }
        }

        // Ensure the collider is facing the camera.
        if (null != m_boxColliderContainer)
        {
            m_boxColliderContainer.FaceScreen();
        }
    }

    public virtual void Show()
    {
        gameObject.SetActive(true);
        // Restart the show animation from its first frame even if it was already playing.
        m_animatorRoot.Play(s_animShowTag, 0, 0);
    }

    public virtual void Hide()
    {
        // The object stays active until OnHideFinished runs, so the hide animation can play out.
        m_animatorRoot.Play(s_animHideTag, 0, 0);
    }

    /// <summary>
    /// Calculate the local length of this car given it's start and end transforms. The magnitude
    /// returned here will allow us to continue moving in either "direction" to get to the target
    /// position.
    /// </summary>
    public float CalculateCarLength()
    {
        return (m_frontLoc.localPosition - m_backLoc.localPosition).magnitude;
    }

    /// <summary>
    /// Expected to be called when the show animation ends; listeners learn the car is fully visible
    /// only here.
    /// </summary>
    protected virtual void OnShowFinished()
    {
        m_onVisibilityChangedEvent.Invoke(this, Visibility.Visible);
    }

    protected virtual void OnHideFinished()
    {
        // Deactivate before notifying, so listeners already see the car as inactive.
        gameObject.SetActive(false);
        m_onVisibilityChangedEvent.Invoke(this, Visibility.Hidden);
    }

    /// <summary>
    /// Add the respective collider to this train car. The train itself will determine which 
    /// collider type to use. There may be a more elegant solution, but time is tight.
    /// </summary>
    public void AddColliders(CollisionType collisionType)
    {
        if (null != m_boxColliderContainer)
        {
            m_boxColliderContainer.ClearCollider();
        }

        OnAddColliders(collisionType);
    }

    protected virtual void OnAddColliders(CollisionType collisionType) { }
}
