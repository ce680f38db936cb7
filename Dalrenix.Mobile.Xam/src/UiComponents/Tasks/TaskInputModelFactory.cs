/*
 * Chooses the editor view model for a task field from its properties, giving each editor the same
 * TaskFieldAdapter and TaskFieldValidator. The busy indicator and cancel-token provider passed at
 * construction go only to attachment editors. The parameterless constructor leaves both null.
 */
using Dalrenix.Contract.Xam;
using Dalrenix.Mobile.Xam.UiComponents.Entities;
using Dalrenix.Mobile.Xam.Utilities;
using Dalrenix.Mobile.Xam.Validators;
using System.Threading;

namespace Dalrenix.Mobile.Xam.UiComponents.Tasks
{
    class TaskInputModelFactory
    {
        private readonly BusyIndicator _busyIndicator;
        private readonly IProvider<CancellationTokenSource> _downloadCancelTokenSourceProvider;

        public TaskInputModelFactory() : this(null, null) {}

        public TaskInputModelFactory(BusyIndicator busyIndicator, IProvider<CancellationTokenSource> downloadCancelTokenSourceProvider)
        {
            _busyIndicator = busyIndicator;
            _downloadCancelTokenSourceProvider = downloadCancelTokenSourceProvider;
        }

        public AbstractEntityViewModel<TaskField> Create(TaskField taskField, bool isEditable)
        {
            AbstractEntityViewModel<TaskField> inputModel;

            // A field without a DataType leaves dataTypeId null, so neither the text check nor the
            // date-time check below matches it.
            var dataTypeId = taskField.DataType?.DataTypeId;

            var adapter = new TaskFieldAdapter(taskField, isEditable);
            var validator = new TaskFieldValidator(taskField);

            // The order of checks decides the editor: a choice list wins over the attachment flag,
            // and that flag wins over the data type. For example, a text field with ValidValues
            // gets a drop-down, not a text entry.
            if (taskField.HasValidValues)
            {
                inputModel = new ValidValuesEntityViewModel<TaskField>(adapter, taskField.ValidValues, validator);
            }
            else if (taskField.IsAttachment)
            {
                inputModel = new AttachmentEntityViewModel<TaskField>(adapter, validator, _busyIndicator, _downloadCancelTokenSourceProvider);
            }
            else if (DataType.TextTypeId.Equals(dataTypeId))
            {
                // IsMultiline is consulted only for text fields.
                if (taskField.IsMultiline)
                {
                    inputModel = new LongStringEntityViewModel<TaskField>(adapter, validator);
                }
                else
                {
                    inputModel = new StringEntityViewModel<TaskField>(adapter, validator);
                }
            }
            else if (DataType.DateTimeTypeId.Equals(dataTypeId))
            {
                inputModel = new DateTimeEntityViewModel<TaskField>(adapter, validator);
            }
            else
            {
                // Any other data type, or a missing one, yields null, so callers have to handle a
                // field that gets no editor.
                return (null);
            }

            return (inputModel);
        }
    }
}
