using Cyvovel.Infra.Data.Enums;
using TelraVan.Player;
using PlayerLogic.Interfaces.WebPlayer;

namespace PlayerLogic.WebPlayer
{
    /// <summary>
    /// Defines the capture element instruction player result class.
    /// </summary>
    public class CaptureElementInstructionPlayerResult : WebInstructionPlayerResult
    {
        /// <summary>
        /// Gets or sets the value of the capture.
        /// </summary>
        public string? CaptureValue { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="CaptureElementInstructionPlayerResult"/> class.
        /// </summary>
        /// <param name="status">The status.</param>
        public CaptureElementInstructionPlayerResult(InstructionRunStatus status) : base(status)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CaptureElementInstructionPlayerResult"/> class.
        /// </summary>
        /// <param name="status">The status.</param>
        /// <param name="element">The element.</param>
        public CaptureElementInstructionPlayerResult(InstructionRunStatus status, IElementWrapper element) : base(status, element)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CaptureElementInstructionPlayerResult"/> class.
        /// </summary>
        /// <param name="status">The status.</param>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="errorCode">The error code.</param>
        public CaptureElementInstructionPlayerResult(InstructionRunStatus status, string errorMessage, ErrorCodes errorCode) : base(status, errorMessage, errorCode)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CaptureElementInstructionPlayerResult"/> class.
        /// </summary>
        /// <param name="status">The status.</param>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="element">The element.</param>
        /// <param name="errorCode">The error code.</param>
        public CaptureElementInstructionPlayerResult(InstructionRunStatus status, string errorMessage, IElementWrapper element, ErrorCodes errorCode) : base(status, errorMessage, element, errorCode)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CaptureElementInstructionPlayerResult"/> class.
        /// </summary>
        /// <param name="status">The status.</param>
        /// <param name="errorMessage">The error message.</param>
        /// <param name="captureValue">The capture value.</param>
        /// <param name="errorCode">The error code.</param>
        public CaptureElementInstructionPlayerResult(InstructionRunStatus status, string errorMessage, string captureValue, ErrorCodes errorCode) : base(status, errorMessage, errorCode)
        {
            // The only constructor that sets CaptureValue; the others leave it null until a player
            // assigns it.
            CaptureValue = captureValue;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CaptureElementInstructionPlayerResult"/> class.
        /// </summary>
        /// <param name="result">The result.</param>
        public CaptureElementInstructionPlayerResult(CaptureElementInstructionPlayerResult result) : base(result)
        {
            // Copy constructor that keeps the capture value along with the base fields.
            CaptureValue = result.CaptureValue;
        }

        /// <summary>
        /// Returns the base description followed by the capture value.
        /// </summary>
        /// <returns>The <see cref="string"/>.</returns>
        public override string ToString()
        {
            var str = base.ToString();
            // Null CaptureValue prints as empty text.
            return str + ", CaptureValue: " +  CaptureValue;
        }
    }
}
