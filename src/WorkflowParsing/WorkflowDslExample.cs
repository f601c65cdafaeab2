/*
 * Holds a sample workflow definition, written in a block-structured text DSL and kept as one
 * string constant, for an order and payment flow. The text declares an initial state and final
 * states, and states with ON_ENTER job lists and TIMEOUT fallbacks. It also has event-driven
 * transitions with optional IF guards, events tagged INTERNAL, EXTERNAL or SIGNAL, and JOB blocks
 * giving a command type, priority, timeout and retry policy. Durations carry unit suffixes such as
 * 24h and 30s, and RETRY can be given inline on an EXECUTE line or as a block inside a JOB.
 * Nothing in the code reads or checks the text, so it is plain data for callers.
 */
namespace Orion.Services.WorkflowParsing;

/// <summary>
/// Static with a single const member, so the sample is read as
/// WorkflowDslExample.OrderProcessingDsl without any instance or setup. Being const, the string is
/// copied into each assembly that uses it when that assembly is compiled, so changing the text here
/// only reaches those callers once they are rebuilt.
/// </summary>
public static class WorkflowDslExample
{
    /// <summary>
    /// The states link up as follows: payment_created moves order_created to payment_processing,
    /// and payment_completed then goes to payment_success or payment_failed depending on
    /// payment.status. payment_failed returns to payment_processing on payment_retry_requested only
    /// while payment.retry_count is below 3, and payment_success reaches order_completed on
    /// fulfillment_completed. order_cancelled is entered only through the 24h and 48h TIMEOUT
    /// blocks. The closing quotes set the indentation that is stripped from every line, so the DSL
    /// starts at column zero. The blank lines just inside the quotes add a leading and trailing
    /// line break, and the // lines remain part of the text.
    /// </summary>
    public const string OrderProcessingDsl = """

                                             WORKFLOW OrderProcessing {
                                                 INITIAL_STATE: order_created
                                                 FINAL_STATES: [order_completed, order_cancelled]
                                                 
                                                 STATE order_created {
                                                     ON_ENTER {
                                                         EXECUTE create_payment_job
                                                         EXECUTE create_invoice_job
                                                         EXECUTE send_order_confirmation_email
                                                     }
                                                     TIMEOUT 24h {
                                                         TRANSITION_TO order_cancelled
                                                     }
                                                 }
                                                 
                                                 STATE payment_processing {
                                                     ON_ENTER {
                                                         EXECUTE process_payment_job PRIORITY high RETRY 3
                                                     }
                                                 }
                                                 
                                                 STATE payment_success {
                                                     ON_ENTER {
                                                         EXECUTE send_payment_confirmation_email
                                                         EXECUTE update_inventory_job
                                                     }
                                                 }
                                                 
                                                 STATE payment_failed {
                                                     ON_ENTER {
                                                         EXECUTE send_payment_failure_email
                                                         EXECUTE send_retry_link_email
                                                     }
                                                     TIMEOUT 48h {
                                                         TRANSITION_TO order_cancelled
                                                     }
                                                 }
                                                 
                                                 STATE order_completed {
                                                     ON_ENTER {
                                                         EXECUTE send_completion_email
                                                         EXECUTE update_analytics_job
                                                     }
                                                 }
                                                 
                                                 STATE order_cancelled {
                                                     ON_ENTER {
                                                         EXECUTE send_cancellation_email
                                                         EXECUTE refund_payment_job
                                                     }
                                                 }
                                                 
                                                 // Transitions
                                                 TRANSITION order_created -> payment_processing 
                                                     ON payment_created

                                                 TRANSITION payment_processing -> payment_success 
                                                     ON payment_completed 
                                                     IF payment.status == 'success'
                                                 
                                                 TRANSITION payment_processing -> payment_failed 
                                                     ON payment_completed 
                                                     IF payment.status == 'failed'
                                                 
                                                 TRANSITION payment_success -> order_completed 
                                                     ON fulfillment_completed
                                                 
                                                 TRANSITION payment_failed -> payment_processing 
                                                     ON payment_retry_requested 
                                                     IF payment.retry_count < 3
                                                 
                                                 // Events
                                                 EVENT payment_created { INTERNAL }
                                                 EVENT payment_completed { EXTERNAL }
                                                 EVENT payment_retry_requested { SIGNAL }
                                                 EVENT fulfillment_completed { EXTERNAL }
                                                 
                                                 // Jobs
                                                 JOB create_payment_job {
                                                     TYPE 'PaymentService.CreatePaymentCommand'
                                                     PRIORITY normal
                                                     TIMEOUT 30s
                                                     RETRY {
                                                         MAX_ATTEMPTS 3
                                                         BACKOFF exponential(2.0)
                                                     }
                                                 }
                                                 
                                                 JOB process_payment_job {
                                                     TYPE 'PaymentService.ProcessPaymentCommand'
                                                     PRIORITY high
                                                     TIMEOUT 60s
                                                     RETRY {
                                                         MAX_ATTEMPTS 5
                                                         BACKOFF exponential(2.0)
                                                     }
                                                 }
                                                 
                                                 JOB send_order_confirmation_email {
                                                     TYPE 'EmailService.SendEmailCommand'
                                                     PRIORITY low
                                                     TIMEOUT 10s
                                                     RETRY {
                                                         MAX_ATTEMPTS 2
                                                     }
                                                 }
                                             }

                                             """;
}
