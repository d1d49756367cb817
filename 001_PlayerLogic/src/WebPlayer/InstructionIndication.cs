/*
 * Pairs an instruction's id with an indication message, both set through the constructor and
 * exposed as settable properties.
 */
namespace PlayerLogic.WebPlayer
{
    public class InstructionIndication
    {
        public string InstructionId { get; set; }
        public string IndicationMessage { get; set; }


        public InstructionIndication(string instructionId, string indication)
        {
            InstructionId = instructionId;
            IndicationMessage = indication;
        }
    }
}
