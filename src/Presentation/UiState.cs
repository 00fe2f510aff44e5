/*
 * Screen states of a game, from the main menu to game over.
 */
namespace WerWirdMillionaer.Presentation;

public enum UiState
{
    MainMenu,
    QuestionReady,
    AnswerResolved,
    NextLevel,
    GameOver
}
