using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// An obstacle with a face (a statue): it shows one face per expression for a while, then
/// goes back to its idle face. A kill nearby makes it react.
/// </summary>
public class ExpressiveObstacle : InteractiveObstacle
{
	[System.Serializable]
	public class Face
	{
		public FacialExpression expression;
		public GameObject face;
	}

	public List<Face> faces = new List<Face>();
	public float reactToKillDuration = 1.5f;

	FacialExpression currentExpression = FacialExpression.idle;
	float expressionTimer;

	public void ReactToKill(FacialExpression expression)
	{
		SetFacialExpression(expression, reactToKillDuration);
	}

	public void SetFacialExpression(FacialExpression expression, float duration)
	{
		currentExpression = expression;
		expressionTimer = duration;
		ShowFace(expression);
	}

	void ShowFace(FacialExpression expression)
	{
		bool found = false;
		for (int i = 0; i < faces.Count; i++)
		{
			found |= faces[i] != null && faces[i].expression == expression;
		}
		for (int i = 0; i < faces.Count; i++)
		{
			if (faces[i] != null && faces[i].face != null)
			{
				faces[i].face.SetActive(found ? faces[i].expression == expression : faces[i].expression == FacialExpression.idle);
			}
		}
	}

	void Update()
	{
		if (currentExpression == FacialExpression.idle || expressionTimer <= 0f)
		{
			return;
		}
		expressionTimer -= Time.deltaTime;
		if (expressionTimer <= 0f)
		{
			currentExpression = FacialExpression.idle;
			ShowFace(FacialExpression.idle);
		}
	}
}
